namespace ZennoZo.Agent.Maintenance;

/// <summary>Исключительная блокировка каталога данных: её держит работающий агент.</summary>
public static class DataDirectoryLock
{
    public const string LockFile = "agent.lock";

    /// <summary>Берёт блокировку; null — её держит другой владелец.</summary>
    public static IDisposable? TryAcquire(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(Path.Combine(directory, LockFile), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
