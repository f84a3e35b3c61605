using ZennoZo.Domain.Scanning;

namespace ZennoZo.Domain.Regulation;

/// <summary>
/// The exact state of a product: whether it is under the Honest Mark, Mercury
/// or eTrN, which CZ-mode, which group.
/// </summary>
public sealed record ResolvedRegulation(
    ChestnyZnakMode ChestnyZnakMode,
    bool ChestnyZnakRequired,
    string? ChestnyZnakGroup,
    bool MercuryRequired,
    bool EtrnRequired,
    RegulatoryProfile? Profile,
    string? Reason,
    RegulatoryProfile? Overrides = null,
    string? Warning = null)
{
    /// <summary>
    /// Unregulated regulation sample. Indicates that the profile is missing.
    /// </summary>
    public static ResolvedRegulation Unregulated { get; } = new(
        ChestnyZnakMode: ChestnyZnakMode.None,
        ChestnyZnakRequired: false,
        ChestnyZnakGroup: null,
        MercuryRequired: false,
        EtrnRequired: false,
        Profile: null,
        Reason: "Регуляторный профиль не найден: обычный учёт по количеству.");

    /// <summary>
    /// Which reconciliation mode of the posting document to apply.
    /// Individual and Aggregate follow the CZ mode, anything else is Quantity.
    /// </summary>
    public ReconciliationMode ReconciliationMode => this.ChestnyZnakMode switch
    {
        Regulation.ChestnyZnakMode.Individual => ReconciliationMode.Individual,
        Regulation.ChestnyZnakMode.Aggregate => ReconciliationMode.Aggregate,
        _ => ReconciliationMode.Quantity,
    };

    /// <summary>
    /// Whether the product is regulated at all. There is at least one requirement
    /// (Honest Mark, Mercury or eTrN).
    /// </summary>
    public bool IsRegulated => ChestnyZnakRequired || MercuryRequired || EtrnRequired;
}
