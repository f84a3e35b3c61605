namespace ZennoZo.Application.Etrn;

/// <summary>
/// Настройки ЭТрН, редактируемые человеком. Идентификаторы обмена с оператором берутся
/// отсюда, не из кода.
/// </summary>
public interface IEtrnSettingsStore
{
    /// <summary>
    /// Current is read synchronously; LoadAsync reads the stored settings.
    /// </summary>
    EtrnSettings Current { get; }
    Task<EtrnSettings> LoadAsync(CancellationToken ct = default);
    /// <summary>
    /// The actor is passed with every save to record who changed the settings.
    /// </summary>
    Task SaveAsync(EtrnSettings settings, string actor, CancellationToken ct = default);
}
