/*
 * Current returns settings synchronously, LoadAsync reads them, and SaveAsync writes them along
 * with the actor's name.
 */
namespace ZennoZo.Application.Mercury;

/// <summary>
/// Настройки обмена с Меркурием.
/// </summary>
public interface IMercurySettingsStore
{
    MercurySettings Current { get; }
    Task<MercurySettings> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(MercurySettings settings, string actor, CancellationToken ct = default);
}
