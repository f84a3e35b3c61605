namespace ZennoZo.Application.Edo;

/// <summary>
/// Настройки ЭДО. Идентификаторы обмена — из настроек, не из кода. Секрет пароля
/// не входит: в настройках остаётся только то, что можно показать человеку.
/// </summary>
public interface IEdoSettingsStore
{
    /// <summary>
    /// Current is read synchronously; LoadAsync reads the stored settings.
    /// </summary>
    EdoSettings Current { get; }
    Task<EdoSettings> LoadAsync(CancellationToken ct = default);
    /// <summary>
    /// The actor is passed with every save, so each settings change carries who made it.
    /// </summary>
    Task SaveAsync(EdoSettings settings, string actor, CancellationToken ct = default);
}
