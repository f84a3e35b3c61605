using ZennoZo.Domain.Regulation;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Профили регулируемой маркировки: привязка товара к GTIN и параметрам
/// работы с регулятором.
/// </summary>
public interface IRegulatoryProfileRepository
{
    /// <summary>
    /// Returns null when no profile has this id.
    /// </summary>
    Task<RegulatoryProfile?> FindByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Кандидаты по продукту и/или GTIN.
    /// </summary>
    Task<IReadOnlyList<RegulatoryProfile>> FindCandidatesAsync(
        Guid? productId, string? gtin14, CancellationToken ct = default);

    /// <summary>
    /// История профилей по продукту и/или GTIN-14. Только чтение.
    /// </summary>
    Task<IReadOnlyList<RegulatoryProfile>> HistoryAsync(
        Guid? productId, string? gtin14, CancellationToken ct = default);

    /// <summary>
    /// By default only current profiles are listed; history is added when includeHistory is true.
    /// </summary>
    Task<IReadOnlyList<RegulatoryProfile>> ListAsync(
        bool includeHistory = false, CancellationToken ct = default);

    /// <summary>
    /// Used both for new profiles and for updates.
    /// </summary>
    Task SaveAsync(RegulatoryProfile profile, CancellationToken ct = default);
}
