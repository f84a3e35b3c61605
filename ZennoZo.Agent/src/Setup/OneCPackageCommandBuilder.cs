namespace ZennoZo.Agent.Setup;

/// <summary>
/// Строит команды установки пакета 1С сценарием install-extension.ps1.
/// Значения, которых нет во входных данных или которые не прошли проверку,
/// остаются плейсхолдерами в угловых скобках.
/// </summary>
public static class OneCPackageCommandBuilder
{
    public const string RepositoryScript = @"docs\1c\install-extension.ps1";

    /// <summary>
    /// Фраза подтверждения отказа от резервной копии.
    /// </summary>
    public const string SkipBackupPhrase = "I HAVE A BACKUP";

    public static OneCPackageCommands Build(
        string? script, string package, string topology, string? path, string? server, string? name)
    {
        // The default script path has no spaces, so only a caller-supplied script is quoted.
        var launcher = "powershell -ExecutionPolicy Bypass -File " +
                       (script is null ? RepositoryScript : Quote(script));

        string selector;
        string authentication;
        if (topology == OneCInfoBase.Server)
        {
            // Server and base names go in unquoted. Only values that pass the patterns, which
            // exclude spaces and quotes, are inserted. Otherwise a quoted placeholder is used.
            selector = "-Server " +
                (OneCInfoBase.IsServerAddress(server) ? server! : Quote("<сервер 1С>")) +
                " -Ref " + (OneCInfoBase.IsInfoBaseName(name) ? name! : Quote("<имя базы>"));
            authentication = " -User " + Quote("<администратор 1С>");
        }
        else
        {
            selector = "-InfoBase " + Quote(OneCInfoBase.IsFilePath(path) ? path! : "<папка базы>");
            authentication = "";
        }

        // The package is inserted verbatim, so the caller must pass a value that is already safe
        // on the command line.
        var common = $"{launcher} {selector} -Package {package}{authentication}";
        var backup = common + " -BackupDir " + Quote("<папка для копии>");
        // A dry run reuses the full backup command, so it needs the same backup folder.
        var dryRun = backup + " -DryRun";

        return new OneCPackageCommands(
            topology,
            common + " -CheckOnly",
            backup,
            // Команда без копии строится только для клиент-серверной базы
            // и всегда с фразой подтверждения.
            topology == OneCInfoBase.Server
                ? common + " -SkipBackup -SkipBackupConfirmation " + Quote(SkipBackupPhrase)
                : null,
            dryRun);
    }

    private static string Quote(string value) => "\"" + value + "\"";
}
