namespace ZennoZo.Agent.Setup;

/// <summary>
/// Команды пакета расширения 1С, которые Агент отдаёт оператору.
/// </summary>
public sealed record OneCPackageCommands(
    string Topology,
    string Check,
    string Install,
    string InstallWithoutDt,
    string DryRun);
