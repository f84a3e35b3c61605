namespace ZennoZo.Application.Setup;

/// <summary>
/// Хранилище стартовой конфигурации агента.
/// </summary>
public interface IAgentSetupRepository
{
    /// <summary>
    /// Always returns a setup object and never null.
    /// </summary>
    Task<StoredAgentSetup> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// Replaces the stored setup as a whole.
    /// </summary>
    Task SaveAsync(StoredAgentSetup setup, CancellationToken ct = default);
}
