namespace ZennoZo.Application.Regulation;

/// <summary>
/// Хранилище настроек Честного ЗНАКа.
/// </summary>
public interface IChestnyZnakSettingsRepository
{
    /// <summary>
    /// Returns stored settings, never null by signature.
    /// </summary>
    Task<StoredChestnyZnakSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(StoredChestnyZnakSettings settings, CancellationToken ct = default);
}
