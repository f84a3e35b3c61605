/*
 * Licensable features with fixed integer values; Warehouse is the zero default.
 */
namespace ZennoZo.Licensing
{
    public enum LicenseFeature
    {
        Warehouse = 0,
        OneC = 1,
        ChestnyZnak = 2,
        Edo = 3,
        Etrn = 4,
        Mercury = 5,
    }
}
