namespace ZennoZo.Application.Regulation;

/// <summary>
/// Общий контракт интеграционного контура с регулятором: идентификация,
/// признак настройки, способности и проверка подключения.
/// </summary>
public interface IRegulatoryIntegration
{
    /// <summary>Идентификатор системы.</summary>
    string System { get; }
    /// <summary>Конкретный провайдер внутри выбранной системы.</summary>
    string Provider { get; }
    /// <summary>
    /// When false, calls are expected to fail with NotConfigured rather than reach the regulator.
    /// </summary>
    bool IsConfigured { get; }
    /// <summary>
    /// Holds capability names such as those in MercuryCapabilities.
    /// </summary>
    IReadOnlyList<string> Capabilities { get; }

    /// <summary>
    /// Checks connectivity without performing a regulatory operation.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default);
}
