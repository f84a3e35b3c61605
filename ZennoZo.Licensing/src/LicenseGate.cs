/*
 * Gated operations with explicit values, so each member keeps its integer even if members are
 * reordered.
 */
namespace ZennoZo.Licensing
{
    /// <summary>
    /// Операции, проверяемые против оценщика.
    /// </summary>
    public enum LicenseGate
    {
        ImportTasks = 0,
        StartTask = 1,
        CreateShipment = 2,
        ReleaseShipment = 3,
        ImportOrders = 4,
        PairDevice = 5,
        AddWarehouse = 6,
    }
}
