extern alias stubs;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace ZennoZo.Tests.Stubs;

/// <summary>
/// The stand-in servers of stubs/ZennoZo.Stubs started in-process on 127.0.0.1 on a free port, over
/// a copy of sample-data.json (or the data the caller gives). The stub program is referenced under the
/// alias <c>stubs</c>, so its Program does not clash with the agent's. <see cref="For"/>("crpt") is the
/// base URL of one service.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    readonly WebApplication _app;

    StubServer(WebApplication app, JsonObject data, Uri root) => (_app, Data, Root) = (app, data, root);

    /// <summary>The live state the servers work on.</summary>
    public JsonObject Data { get; }
    public Uri Root { get; }

    /// <summary>Base URL of the service under <paramref name="prefix"/>, with a trailing slash.</summary>
    public Uri For(string prefix) => new(Root, prefix.Trim('/') + "/");

    /// <summary>The sample data as the README's runs load it.</summary>
    public static JsonObject SampleData() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-data.json")))!.AsObject();

    public static async Task<StubServer> StartAsync(JsonObject? data = null)
    {
        data ??= SampleData();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        stubs::ZennoZo.Stubs.StubServers.MapAll(app, data);
        await app.StartAsync();
        return new StubServer(app, data, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
