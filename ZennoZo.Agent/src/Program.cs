using ZennoZo.Agent;
using ZennoZo.Agent.Maintenance;

// Файл копии — операнд команды, не ключ настроек («/path/x.zip» разобрался бы как ключ).
var builder = WebApplication.CreateBuilder(args is ["restore", _, ..] ? args[2..] : args);
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));

var agent = builder.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
var dataDirectory = agent.ResolveDataDirectory();

// Команды обслуживания: «restore <zip>», «migrate --from <dir> --to <dir> [--force]».
if (args is ["restore", ..] or ["migrate", ..])
{
    try
    {
        if (args[0] == "restore")
            BackupArchive.Restore(args.Length > 1 ? args[1] : throw new MaintenanceException("Usage: restore <zip>", 2),
                dataDirectory, Console.Out, DateTimeOffset.UtcNow);
        else
            DataMigration.Run(new DataMigration.Request(
                Option("--from") ?? throw new MaintenanceException("Usage: migrate --from <dir> --to <dir> [--force]", 2),
                Option("--to") ?? dataDirectory, args.Contains("--force")), Console.Out, DateTimeOffset.UtcNow);
        return 0;
    }
    catch (MaintenanceException e)
    {
        Console.Error.WriteLine(e.Message);
        return e.ExitCode;
    }
}

Directory.CreateDirectory(dataDirectory);
using var dataLock = DataDirectoryLock.TryAcquire(dataDirectory);
if (dataLock is null)
{
    Console.Error.WriteLine($"Another Agent is running on {dataDirectory}.");
    return 3;
}

builder.AddAgent(dataDirectory, agent.ServiceMode);
var app = builder.Build();
app.Logger.LogInformation("Data directory: {DataDirectory}", dataDirectory);
await app.PrepareAsync();
app.MapAgent();
await app.RunAsync();
return 0;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

/// <summary>Точка входа агента (открыта для тестов через WebApplicationFactory).</summary>
public partial class Program;
