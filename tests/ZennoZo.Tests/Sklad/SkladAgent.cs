using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.Sklad;

/// <summary>
/// The agent on a temporary data directory with the 1С stand-in, whose receiving task carries one
/// marked unit and ten counted ones; the 1С write-back runs every second. The receipt is taken and
/// put away once, by the first test that needs stock.
/// </summary>
public sealed class SkladAgent : IAsyncLifetime
{
    public const string OneCTaskId = "d4e3f5a7-0000-4000-8000-000000000001";
    public const string MarkedGtin = "04006381333931", CountedGtin = "04601234567893";
    public const string MarkedCode = "01" + MarkedGtin + "21AAA0001\u001D93ab12";

    readonly string _data = Path.Combine(Path.GetTempPath(), "zz-sklad-" + Guid.NewGuid().ToString("N"));
    readonly SemaphoreSlim _gate = new(1, 1);
    JsonElement? _received;
    HttpClient? _phone;

    public StubServer Stub { get; private set; } = null!;
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var data = StubServer.SampleData();
        var lines = data["onec"]!["tasks"]![0]!["lines"]!.AsArray();
        (lines[0]!["gtin"], lines[0]!["quantity"]) = (MarkedGtin, 1);
        (lines[1]!["gtin"], lines[1]!["quantity"]) = (CountedGtin, 10);
        Stub = await StubServer.StartAsync(data);
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("Agent:DataDirectory", _data)
            .UseSetting("OneC:BaseUrl", Stub.For("onec").ToString())
            .UseSetting("OneC:Username", "zennozo")
            .UseSetting("OneC:Password", "zennozo-1c")
            .UseSetting("ExternalOperations:WorkerIntervalSeconds", "1"));
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Stub.DisposeAsync();
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    /// <summary>A client on the admin routes (in-process, so local).</summary>
    public HttpClient Admin() => Factory.CreateClient();

    /// <summary>A phone paired through the admin's code; its client carries the token.</summary>
    public async Task<(HttpClient Phone, Guid DeviceId)> PairAsync(string name = "ТСД-1")
    {
        var code = (await Json(await Admin().PostAsync("/api/v1/admin/devices/pairing", null))).GetProperty("code").GetString();
        var paired = await Json(await Factory.CreateClient().PostAsJsonAsync("/api/v1/pairing/claim",
            new { code, deviceName = name, platform = "android" }));
        var phone = Factory.CreateClient();
        phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", paired.GetProperty("deviceToken").GetString());
        return (phone, paired.GetProperty("deviceId").GetGuid());
    }

    /// <summary>The phone the warehouse tests share (the evaluation licence allows five).</summary>
    public async Task<HttpClient> PhoneAsync()
    {
        await _gate.WaitAsync();
        try { return _phone ??= (await PairAsync("ТСД-склад")).Phone; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The 1С receipt taken by a phone (marked code scanned, ten counted, finished) and put away:
    /// the counted goods six into bin A-1 and four into A-2, the marked unit into A-1. Returns the
    /// receipt as the finish answered it.
    /// </summary>
    public async Task<JsonElement> ReceivedAsync()
    {
        var phone = await PhoneAsync();
        await _gate.WaitAsync();
        try { return _received ??= await ReceiveAsync(phone); }
        finally { _gate.Release(); }
    }

    async Task<JsonElement> ReceiveAsync(HttpClient phone)
    {
        var feed = await Json(await phone.GetAsync("/api/v1/tasks?refresh=true"));
        var task = feed.GetProperty("tasks").EnumerateArray().Single(t => t.GetProperty("number").GetString() == "ПТ-000123");
        var id = task.GetProperty("id").GetGuid();
        var receipt = $"/api/v1/receipts/{id}";
        await Json(await phone.PostAsync(receipt + "/start", null));
        await Json(await phone.PostAsJsonAsync(receipt + "/scans", new { eventId = Guid.NewGuid(), code = MarkedCode }));
        await Json(await phone.PostAsJsonAsync(receipt + "/counts", new { eventId = Guid.NewGuid(), lineNo = 2, quantity = 10 }));
        var finished = await Json(await phone.PostAsync(receipt + "/finish", null));

        var warehouse = (await Json(await phone.GetAsync("/api/v1/locations"))).EnumerateArray()
            .Single(l => l.GetProperty("kind").GetString() == "WAREHOUSE").GetProperty("id").GetGuid();
        foreach (var bin in new[] { "A-1", "A-2" })
            await Json(await phone.PostAsJsonAsync("/api/v1/locations",
                new { parentId = warehouse, kind = "BIN", code = bin, name = "Ячейка " + bin, purpose = "STORAGE" }));
        foreach (var line in (await Json(await phone.GetAsync(receipt + "/put-away"))).GetProperty("lines").EnumerateArray())
        {
            var lineNo = line.GetProperty("lineNo").GetInt32();
            var places = line.GetProperty("tracked").GetBoolean()
                ? new[] { ("A-1", 1m, new[] { MarkedCode }) }
                : new[] { ("A-1", 6m, (string[]?)null), ("A-2", 4m, null) };
            foreach (var (bin, quantity, codes) in places)
                await Json(await phone.PostAsJsonAsync(receipt + "/put-away/placements",
                    new { movementId = Guid.NewGuid(), lineNo, location = bin, quantity, codes }));
        }
        return finished;
    }

    /// <summary>What the 1С stand-in has recorded (its own journal).</summary>
    public async Task<JsonElement> OneCDocumentsAsync()
    {
        using var client = new HttpClient { BaseAddress = Stub.For("onec") };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes("zennozo:zennozo-1c")));
        return await Json(await client.GetAsync("documents"));
    }

    /// <summary>The body of a successful answer; anything else fails with the answer's text.</summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>The problem code of a refused answer, after checking its status.</summary>
    public static async Task<string?> Problem(HttpResponseMessage response, int status)
    {
        Assert.Equal(status, (int)response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString();
    }
}
