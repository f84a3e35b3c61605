/*
 * Runs the agent in-process for tests and talks to its admin API. StartAsync adjusts the stub
 * data, starts the stub servers, makes a store certificate and picks a fresh temporary path. It
 * then builds one settings map that routes every outside service to the stubs, lets the caller's
 * settings override it, and hands it to WebApplicationFactory. Tests call GetAsync, PostAsync and
 * PutAsync with paths relative to AdminRoot; each helper asserts success and returns the parsed
 * body, while Refusal reads refused answers. DisposeAsync stops the host before its stubs,
 * certificate and directory go away.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using ZennoZo.Tests.Signing;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.Agent;

/// <summary>
/// The agent started through WebApplicationFactory on a temporary data directory, every outside
/// address pointed at the stand-in servers started here on 127.0.0.1, signing with a test
/// certificate in CurrentUser\My whose ИНН (7700000000) the stand-ins know as our organisation.
/// Background rounds (worker, backup) are off unless a test turns them on.
/// </summary>
public sealed class AgentHost : IAsyncDisposable
{
    public const string Inn = "7700000000";
    public const string AdminRoot = "/api/v1/admin/";

    readonly WebApplicationFactory<Program> _factory;

    AgentHost(StubServer stubs, StoreCertificate certificate, string data, WebApplicationFactory<Program> factory)
    {
        Stubs = stubs;
        Certificate = certificate;
        DataDirectory = data;
        _factory = factory;
        Client = factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://localhost" + AdminRoot) });
    }

    public StubServer Stubs { get; }
    public StoreCertificate Certificate { get; }
    public string DataDirectory { get; }
    public HttpClient Client { get; }
    public IServiceProvider Services => _factory.Services;

    public static async Task<AgentHost> StartAsync(IDictionary<string, string?>? settings = null)
    {
        var data = StubServer.SampleData();
        // Each of the four sections is reserialized as text with 7701000001 replaced by Inn, so
        // the stub data names the same number the agent is configured with; the onec section is
        // left as it is.
        foreach (var section in new[] { "crpt", "edo", "etrn", "vetis" })
            data[section] = JsonNode.Parse(data[section]!.ToJsonString().Replace("7701000001", Inn));
        var stubs = await StubServer.StartAsync(data);
        var certificate = new StoreCertificate();
        // The "N" format gives 32 hex digits without dashes, so every host gets its own path and
        // parallel tests share no files. The directory itself is not created here.
        var directory = Path.Combine(Path.GetTempPath(), "zz-agent-" + Guid.NewGuid().ToString("N"));
        var edo = data["edo"]!;
        var etrn = data["etrn"]!["participants"]![0]!;
        // Keys are colon-separated configuration paths, and numeric segments such as
        // Signing:Stores:0 or Mercury:Enterprises:0:Guid bind as array elements. The single
        // certificate thumbprint serves ChestnyZnak, Edo and Etrn alike.
        var all = new Dictionary<string, string?>
        {
            ["Agent:DataDirectory"] = directory,
            ["Backup:Enabled"] = "false",
            ["ExternalOperations:WorkerIntervalSeconds"] = "0",
            ["OneC:BaseUrl"] = stubs.For("onec").ToString(),
            ["OneC:Username"] = (string?)data["onec"]!["username"],
            ["OneC:Password"] = (string?)data["onec"]!["password"],
            ["Signing:Mode"] = "Local",
            ["Signing:Strategy"] = "CryptoApi",
            ["Signing:Stores:0"] = "CurrentUser",
            ["ChestnyZnak:Enabled"] = "true",
            ["ChestnyZnak:BaseUrl"] = stubs.For("crpt").ToString(),
            ["ChestnyZnak:Inn"] = Inn,
            ["ChestnyZnak:CertificateThumbprint"] = certificate.Thumbprint,
            ["ChestnyZnak:ProductGroupCodes:0"] = "milk",
            ["ChestnyZnak:SubmitAcceptance"] = "true",
            ["Edo:Provider"] = "astral",
            ["Edo:Environment"] = "test",
            ["Edo:Astral:TestBaseUrl"] = stubs.For("edo").ToString(),
            ["Edo:Astral:ApiToken"] = (string?)edo["apiTokens"]![0],
            ["Edo:Astral:AbonentId"] = (string?)edo["organizations"]![0]!["abonentId"],
            ["Etrn:Provider"] = "astral",
            ["Etrn:Environment"] = "test",
            ["Etrn:Astral:TestBaseUrl"] = stubs.For("etrn").ToString(),
            ["Etrn:Astral:ApiKey"] = (string?)etrn["apiKey"],
            ["Etrn:Astral:LongPollSeconds"] = "0",
            ["Etrn:ParticipantId"] = (string?)etrn["id"],
            ["Etrn:Inn"] = Inn,
            ["Edo:CertificateThumbprint"] = certificate.Thumbprint,
            ["Etrn:CertificateThumbprint"] = certificate.Thumbprint,
            ["Etrn:Roles:0"] = "Shipper",
            ["Etrn:Roles:1"] = "Consignee",
            ["Mercury:Provider"] = "fake",
            ["Mercury:Inn"] = Inn,
            ["Mercury:BusinessEntityGuid"] = (string?)data["vetis"]!["businessEntities"]![0]!["guid"],
            ["Mercury:Enterprises:0:Guid"] = (string?)data["vetis"]!["businessEntities"]![0]!["enterprises"]![0]!["guid"],
            ["Mercury:Enterprises:0:Name"] = "Основной склад",
        };
        // Caller settings are applied last, so they replace any key above, including with null.
        // For example, passing Backup:Enabled = "true" turns backup on for that test.
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) all[key] = value;
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in all) b.UseSetting(key, value);
        });
        return new AgentHost(stubs, certificate, directory, factory);
    }

    public async Task<JsonElement> GetAsync(string path) => await Json(await Client.GetAsync(path));

    /// <summary>
    /// A null body is sent as an empty JSON object {} rather than as no content.
    /// </summary>
    public async Task<JsonElement> PostAsync(string path, object? body = null) =>
        await Json(await Client.PostAsJsonAsync(path, body ?? new { }));

    public async Task<JsonElement> PutAsync(string path, object body) => await Json(await Client.PutAsJsonAsync(path, body));

    /// <summary>The answer's JSON; a failure shows its body.</summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        // An empty body gives default(JsonElement), whose ValueKind is Undefined. Clone yields an
        // element that stays usable apart from the parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Status and problem code of a refused call.</summary>
    public static async Task<(int Status, string? Code, JsonElement Body)> Refusal(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        var body = text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
        // A code is read only when the body is a JSON object with a "code" property. An empty or
        // non-object body gives null.
        var code = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("code", out var c) ? c.GetString() : null;
        return ((int)response.StatusCode, code, body);
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _factory.DisposeAsync();
        await Stubs.DisposeAsync();
        Certificate.Dispose();
        // The directory is removed last, after the host using it has stopped. An IOException is
        // swallowed so teardown does not fail the test, which can leave the directory behind.
        try { if (Directory.Exists(DataDirectory)) Directory.Delete(DataDirectory, true); }
        catch (IOException) { }
    }
}
