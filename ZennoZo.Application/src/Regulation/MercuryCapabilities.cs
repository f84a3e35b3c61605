namespace ZennoZo.Application.Regulation;

/// <summary>
/// Имена способностей адаптера Меркурия.
/// </summary>
public static class MercuryCapabilities
{
    /// <summary>Подача заявлений.</summary>
    public const string Applications = "applications";

    /// <summary>Входящие ВСД.</summary>
    public const string IncomingVsd = "incoming-vsd";

    /// <summary>Исходящие ВСД.</summary>
    public const string OutgoingVsd = "outgoing-vsd";

    /// <summary>Записи журнала продукции.</summary>
    public const string StockEntries = "stock-entries";

    /// <summary>Инвентаризация.</summary>
    public const string Inventory = "inventory";
}
