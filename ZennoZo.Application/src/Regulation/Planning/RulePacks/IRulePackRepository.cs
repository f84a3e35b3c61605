namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Порт хранилища пакетов правил.
/// </summary>
public interface IRulePackRepository
{
    /// <summary>
    /// Lists stored packs whatever their status.
    /// </summary>
    Task<IReadOnlyList<StoredRulePack>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Finds a pack by its version string; null if there is none.
    /// </summary>
    Task<StoredRulePack?> FindAsync(string version, CancellationToken ct = default);

    /// <summary>
    /// Сохранить новый пакет. <c>false</c> — версия уже есть.
    /// </summary>
    Task<bool> InsertAsync(StoredRulePack pack, CancellationToken ct = default);
}
