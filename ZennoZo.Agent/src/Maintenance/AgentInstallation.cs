using System.Text.Json;
using Microsoft.Extensions.Options;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Maintenance;

/// <summary>
/// Стабильный идентификатор установки агента: <c>agent-id.json</c> в каталоге данных,
/// создаётся при первом обращении и переезжает с резервной копией и миграцией.
/// </summary>
public sealed class AgentInstallation(IOptions<AgentOptions> agent) : ILicenseInstallation
{
    private readonly Lazy<string> id = new(() => ReadOrCreate(agent.Value.ResolveDataDirectory()));

    public string InstallationId => id.Value;

    public string IdText => id.Value;

    private static string ReadOrCreate(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, BackupArchive.InstallationFile);
        if (File.Exists(path) && DataMigration.ReadInstallationId(path) is { Length: > 0 } existing)
        {
            return existing;
        }

        Directory.CreateDirectory(dataDirectory);
        var created = Guid.NewGuid().ToString("D");
        File.WriteAllText(path, JsonSerializer.Serialize(new { installationId = created }));
        return created;
    }
}
