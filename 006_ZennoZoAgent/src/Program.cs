using ZennoZo.Agent;

var builder = WebApplication.CreateBuilder(args);
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));

var agent = builder.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
var dataDirectory = agent.ResolveDataDirectory();
Directory.CreateDirectory(dataDirectory);

var app = builder.Build();
app.Logger.LogInformation("Data directory: {DataDirectory}", dataDirectory);
app.MapGet("/", () => Results.Ok(new { name = agent.Name ?? Environment.MachineName, dataDirectory }));
app.Run();

/// <summary>Точка входа агента (открыта для тестов через WebApplicationFactory).</summary>
public partial class Program;
