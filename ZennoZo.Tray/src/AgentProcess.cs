namespace ZennoZo.Tray;

/// <summary>
/// Агент пользователя, рядом с которым работает трей: где лежат его данные и журналы.
/// </summary>
public static class AgentProcess
{
    /// <summary>
    /// Журналы агента: каталог данных по умолчанию для процесса пользователя (как
    /// AgentOptions.ResolveDataDirectory вне режима службы) и в нём logs — signer-*.log ложатся рядом с agent-*.log.
    /// </summary>
    public static string LogDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZennoZo", "logs");
}
