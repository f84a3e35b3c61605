using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoZo.Tests.Agent;

namespace ZennoZo.Tests.Sklad;

/// <summary>
/// The agent (<see cref="AgentHost"/>) whose 1С stand-in's receiving task carries one marked unit
/// and ten counted ones, with the background rounds (the 1С write-back among them) every second.
/// Phones are tokens sent on the host's client. The receipt is taken and put away once, by the
/// first test that needs stock.
/// </summary>
public sealed class SkladAgent : IAsyncLifetime
{
    public const string OneCTaskId = "d4e3f5a7-0000-4000-8000-000000000001", ShortTaskId = "d4e3f5a7-0000-4000-8000-000000000002";
    public const string WaterGtin = "04601234567800";
    public const string MarkedGtin = "04006381333931", CountedGtin = "04601234567893";
    public const string MarkedCode = "01" + MarkedGtin + "21AAA0001\u001D93ab12";

    readonly SemaphoreSlim _gate = new(1, 1);
    JsonElement? _received;
    Phone? _phone;

    public AgentHost Host { get; private set; } = null!;

    /// <summary>The settings the agent starts with; a test may add its own.</summary>
    public Dictionary<string, string?> Settings { get; init; } = new() { ["ExternalOperations:WorkerIntervalSeconds"] = "1" };

    public async Task InitializeAsync()
    {
        Host = await AgentHost.StartAsync(Settings);
        // The sample task's GTINs fail their check digit, so a marking code on them would not parse.
        var lines = Host.Stubs.Data["onec"]!["tasks"]![0]!["lines"]!.AsArray();
        (lines[0]!["gtin"], lines[0]!["quantity"]) = (MarkedGtin, 1);
        (lines[1]!["gtin"], lines[1]!["quantity"]) = (CountedGtin, 10);
        // A second receipt, of five bottles of water, for the review path.
        var second = Host.Stubs.Data["onec"]!["tasks"]![0]!.DeepClone().AsObject();
        (second["id"], second["number"]) = (ShortTaskId, "ПТ-000124");
        second["lines"] = new JsonArray(lines[1]!.DeepClone());
        (second["lines"]![0]!["gtin"], second["lines"]![0]!["quantity"]) = (WaterGtin, 5);
        second["lines"]![0]!["product"] = JsonNode.Parse("""{"id":"b2e1d3c5-0000-4000-8000-000000000002","name":"Вода питьевая 0,5 л"}""");
        Host.Stubs.Data["onec"]!["tasks"]!.AsArray().Add(second);
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    /// <summary>A paired phone: its token on each request sent through the host's client.</summary>
    public sealed record Phone(HttpClient Client, string Token, Guid DeviceId)
    {
        public Task<HttpResponseMessage> GetAsync(string path) => SendAsync(HttpMethod.Get, path, null);
        public Task<HttpResponseMessage> PostAsync(string path, object? body = null) => SendAsync(HttpMethod.Post, path, body);

        Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body)
        {
            var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            return Client.SendAsync(request);
        }
    }

    /// <summary>A phone paired through the admin's code; its client carries the token.</summary>
    public async Task<Phone> PairAsync(string name = "ТСД-1")
    {
        var code = (await Host.PostAsync("devices/pairing")).GetProperty("code").GetString();
        var paired = await Json(await Host.Client.PostAsJsonAsync("/api/v1/pairing/claim",
            new { code, deviceName = name, platform = "android" }));
        return new Phone(Host.Client, paired.GetProperty("deviceToken").GetString()!, paired.GetProperty("deviceId").GetGuid());
    }

    /// <summary>The phone the warehouse tests share (the evaluation licence allows five).</summary>
    public async Task<Phone> PhoneAsync()
    {
        await _gate.WaitAsync();
        try { return _phone ??= await PairAsync("ТСД-склад"); }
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

    async Task<JsonElement> ReceiveAsync(Phone phone)
    {
        var feed = await Json(await phone.GetAsync("/api/v1/tasks?refresh=true"));
        var task = feed.GetProperty("tasks").EnumerateArray().Single(t => t.GetProperty("number").GetString() == "ПТ-000123");
        var id = task.GetProperty("id").GetGuid();
        var receipt = $"/api/v1/receipts/{id}";
        await Json(await phone.PostAsync(receipt + "/start"));
        await Json(await phone.PostAsync(receipt + "/scans", new { eventId = Guid.NewGuid(), code = MarkedCode }));
        await Json(await phone.PostAsync(receipt + "/counts", new { eventId = Guid.NewGuid(), lineNo = 2, quantity = 10 }));
        var finished = await Json(await phone.PostAsync(receipt + "/finish"));

        var warehouse = (await Json(await phone.GetAsync("/api/v1/locations"))).EnumerateArray()
            .Single(l => l.GetProperty("kind").GetString() == "WAREHOUSE").GetProperty("id").GetGuid();
        foreach (var bin in new[] { "A-1", "A-2" })
            await Json(await phone.PostAsync("/api/v1/locations",
                new { parentId = warehouse, kind = "BIN", code = bin, name = "Ячейка " + bin, purpose = "STORAGE" }));
        foreach (var line in (await Json(await phone.GetAsync(receipt + "/put-away"))).GetProperty("lines").EnumerateArray())
        {
            var lineNo = line.GetProperty("lineNo").GetInt32();
            var places = line.GetProperty("tracked").GetBoolean()
                ? new[] { ("A-1", 1m, new[] { MarkedCode }) }
                : new[] { ("A-1", 6m, (string[]?)null), ("A-2", 4m, null) };
            foreach (var (bin, quantity, codes) in places)
                await Json(await phone.PostAsync(receipt + "/put-away/placements",
                    new { movementId = Guid.NewGuid(), lineNo, location = bin, quantity, codes }));
        }
        return finished;
    }

    /// <summary>What the 1С stand-in has recorded (its own journal).</summary>
    public async Task<JsonElement> OneCDocumentsAsync()
    {
        using var client = new HttpClient { BaseAddress = Host.Stubs.For("onec") };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes("zennozo:zennozo-1c")));
        return await Json(await client.GetAsync("documents"));
    }

    /// <summary>The body of a successful answer; anything else fails with the answer's text.</summary>
    public static Task<JsonElement> Json(HttpResponseMessage response) => AgentHost.Json(response);

    /// <summary>The problem code of a refused answer, after checking its status.</summary>
    public static async Task<string?> Problem(HttpResponseMessage response, int status)
    {
        var refusal = await AgentHost.Refusal(response);
        Assert.Equal(status, refusal.Status);
        return refusal.Code;
    }
}
