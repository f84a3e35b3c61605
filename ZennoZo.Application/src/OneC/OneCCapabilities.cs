namespace ZennoZo.Application.OneC;

/// <summary>
/// Что конфигурация 1С умеет обслуживать от ZennoZo.
/// </summary>
public sealed record OneCFeatures(
    bool Receiving, bool Acceptance, bool Placement, bool Marking, bool Picking,
    bool Shipping, bool Warehouses, bool Products,
    bool Counterparties = false, bool ReceiptSupplier = false,
    bool ProductMeasures = false, bool Orders = false)
{
    /// <summary>
    /// Every flag is false, including the four optional ones left at their defaults, so no
    /// operation is allowed.
    /// </summary>
    public static readonly OneCFeatures None = new(false, false, false, false, false, false, false, false);

    /// <summary>База без пакета (без /capabilities): приёмка, размещение и маркировка.</summary>
    public static readonly OneCFeatures Legacy = new(true, true, true, true, false, false, false, false);
}

public sealed record OneCConfigurationInfo(string Name, string Synonym, string Version, string Vendor);

public sealed record OneCPackageInfo(string Name, string Adapter, string Version, string Contract);

/// <summary>
/// Результат проверки: где выполнялась и что разрешено.
/// </summary>
public sealed record OneCCapabilities(
    string Adapter,
    OneCEdition Edition,
    OneCConfigurationInfo? Configuration,
    OneCPackageInfo? Package,
    string? Platform,
    bool Supported,
    string Reason,
    OneCFeatures Features,
    IReadOnlyList<string> Missing,
    OneCCapabilitiesSource Source)
{
    /// <summary>
    /// Built by OneCCompatibilityReport.Format on every read; the record stores no report text, so
    /// the result follows the current field values.
    /// </summary>
    public string Report => OneCCompatibilityReport.Format(this);
}
