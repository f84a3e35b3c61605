// Stand-in servers for the outside services the agent calls (Честный ЗНАК True API, Astral.ЭДО,
// the Astral platform for ЭТрН, the 1С HTTP service, ВетИС.API), each under its own path prefix.
// State lives in memory, loaded at start from the JSON data file named on the command line
// (`--data sample-data.json`) and changed by the calls served, as the real service would.
using System.Text.Json.Nodes;
using ZennoZo.Stubs;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var file = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
var data = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
StubServers.MapAll(app, data);
app.Run();

/// <summary>Entry point, open to tests (WebApplicationFactory or an in-process start).</summary>
public partial class Program;
