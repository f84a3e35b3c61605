namespace ZennoZo.Agent.Maintenance;

/// <summary>
/// Отказ команды обслуживания; <see cref="ExitCode"/> — код выхода процесса
/// (2 — неверные аргументы или архив, 3 — отказ, 4 — схема новее, 5 — копия не сошлась).
/// </summary>
public sealed class MaintenanceException(string message, int exitCode) : Exception(message)
{
    public int ExitCode { get; } = exitCode;
}
