namespace ZennoZo.Domain.Edo;

/// <summary>
/// Функции УПД: счет-фактура, счет-фактура с документом об отгрузке и документ об отгрузке.
/// </summary>
public static class UpdFunctions
{
    public const string Invoice = "СЧФ";
    public const string InvoiceAndTransfer = "СЧФДОП";
    public const string Transfer = "ДОП";

    /// <summary>
    /// Both functions that include a shipment document count as transfer; plain invoice does not.
    /// </summary>
    public static bool IsTransfer(string function) =>
        function is InvoiceAndTransfer or Transfer;
}
