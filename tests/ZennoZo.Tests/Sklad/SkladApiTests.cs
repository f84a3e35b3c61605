/*
 * Exercises the warehouse HTTP API of one started SkladAgent shared by every test in the class
 * through IClassFixture, so data made in one test is visible to the others. Phones authenticate
 * with the token they get from pairing, while admin calls go through agent.Host. The tests cover
 * device pairing and revocation, the 1С-fed receipt flow with its discrepancy review, put-away,
 * code and bin lookup, and shipments from creation to dispatch. Json and Problem from SkladAgent
 * unwrap a success body or assert an error code and status.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using static ZennoZo.Tests.Sklad.SkladAgent;

namespace ZennoZo.Tests.Sklad;

/// <summary>The warehouse jobs from the started agent: pairing, the 1С task feed, receiving, put-away, lookup, shipments.</summary>
public sealed class SkladApiTests(SkladAgent agent) : IClassFixture<SkladAgent>
{
    [Fact]
    public async Task A_paired_phone_uses_its_token_until_it_is_revoked()
    {
        // PairAsync gives a client that carries its own device token and DeviceId.
        var phone = await agent.PairAsync();
        await Json(await phone.GetAsync("/api/v1/locations"));
        var admin = agent.Host.Client;
        // The host's default client carries no device token, so the phone API answers 401
        // device.unauthorized.
        Assert.Equal("device.unauthorized", await Problem(await admin.GetAsync("/api/v1/locations"), 401));

        // A fresh code is requested through the admin side, then claimed anonymously, as a new
        // device would.
        var code = (await agent.Host.PostAsync("devices/pairing")).GetProperty("code").GetString();
        await Json(await admin.PostAsJsonAsync("/api/v1/pairing/claim", new { code, deviceName = "ТСД-2", platform = "android" }));
        // A code is claimed once; a claim without a name is refused as it stands.
        Assert.Equal("pairing.invalid_or_expired_code", await Problem(
            await admin.PostAsJsonAsync("/api/v1/pairing/claim", new { code, deviceName = "ТСД-3", platform = "android" }), 422));
        Assert.Equal("pairing.invalid_request", await Problem(
            await admin.PostAsJsonAsync("/api/v1/pairing/claim", new { code, deviceName = "", platform = "android" }), 400));

        // Revoking the device makes its token fail at once, and the device is then listed as
        // inactive rather than removed.
        await agent.Host.PostAsync($"devices/{phone.DeviceId}/revoke");
        Assert.Equal("device.unauthorized", await Problem(await phone.GetAsync("/api/v1/locations"), 401));
        var listed = (await agent.Host.GetAsync("devices")).EnumerateArray()
            .Single(d => d.GetProperty("id").GetGuid() == phone.DeviceId);
        Assert.False(listed.GetProperty("active").GetBoolean());

        // The admin routes answer on this machine only.
        var server = (TestServer)agent.Host.Services.GetRequiredService<IServer>();
        var remote = await server.SendAsync(c =>
        {
            c.Request.Path = "/api/v1/admin/devices";
            c.Connection.RemoteIpAddress = IPAddress.Parse("192.168.1.20");
        });
        Assert.Equal(401, remote.Response.StatusCode);
    }

    [Fact]
    public async Task A_short_receipt_waits_for_review_until_its_discrepancy_is_resolved_and_confirmed()
    {
        var phone = await agent.PhoneAsync();
        // refresh=true makes the agent pull the 1С task feed before listing; receipt ПТ-000124
        // comes from that feed.
        var task = (await Json(await phone.GetAsync("/api/v1/tasks?refresh=true"))).GetProperty("tasks").EnumerateArray()
            .Single(t => t.GetProperty("number").GetString() == "ПТ-000124");
        var receipt = $"/api/v1/receipts/{task.GetProperty("id")}";
        await Json(await phone.PostAsync(receipt + "/start"));
        await Json(await phone.PostAsync(receipt + "/counts", new { eventId = Guid.NewGuid(), lineNo = 1, quantity = 3 }));

        // Finishing with a gap moves the receipt to NEEDS_REVIEW, with one discrepancy of type
        // SHORTAGE.
        var review = await Json(await phone.PostAsync(receipt + "/finish"));
        Assert.Equal("NEEDS_REVIEW", review.GetProperty("status").GetString());
        var shortage = Assert.Single(review.GetProperty("discrepancies").EnumerateArray());
        Assert.Equal("SHORTAGE", shortage.GetProperty("type").GetString());
        // An unknown resolution value is rejected with 400, and the discrepancy stays open.
        Assert.Equal("invalid_request", await Problem(await phone.PostAsync(
            $"{receipt}/discrepancies/{shortage.GetProperty("id")}/resolve", new { resolution = "MAYBE" }), 400));
        await Json(await phone.PostAsync($"{receipt}/discrepancies/{shortage.GetProperty("id")}/resolve", new { resolution = "ACCEPTED" }));
        // Once the shortage is accepted, confirm succeeds; the put-away total is the 3 units
        // actually counted.
        var confirmed = await Json(await phone.PostAsync(receipt + "/confirm"));

        Assert.Equal("PHYSICALLY_CONFIRMED", confirmed.GetProperty("status").GetString());
        Assert.Equal(3m, confirmed.GetProperty("putAway").GetProperty("total").GetDecimal());
    }

    [Fact]
    public async Task A_1C_receipt_is_fed_received_put_away_and_written_back_to_1C()
    {
        // ReceivedAsync drives the 1С receipt through receiving and put-away, and other tests
        // reuse it for stock.
        var finished = await agent.ReceivedAsync();

        Assert.Equal("PHYSICALLY_CONFIRMED", finished.GetProperty("status").GetString());
        var lines = finished.GetProperty("lines").EnumerateArray().ToList();
        // The first line is reconciled per unit and the second by quantity; 1 + 10 gives the 11
        // placed below.
        Assert.Equal(new[] { "INDIVIDUAL", "QUANTITY" }, lines.Select(l => l.GetProperty("reconciliationMode").GetString()));
        Assert.Equal(new[] { 1m, 10m }, lines.Select(l => l.GetProperty("actualQuantity").GetDecimal()));
        var phone = await agent.PhoneAsync();
        var putAway = await Json(await phone.GetAsync($"/api/v1/receipts/{finished.GetProperty("id")}"));
        Assert.Equal(11m, putAway.GetProperty("putAway").GetProperty("placed").GetDecimal());
        var view = await Json(await phone.GetAsync($"/api/v1/receipts/{finished.GetProperty("id")}/put-away"));
        // Every put-away line leaves its stock AVAILABLE.
        Assert.All(view.GetProperty("lines").EnumerateArray(), l => Assert.Equal("AVAILABLE", l.GetProperty("stateAfter").GetString()));

        string[] types = [];
        // Write-back to 1С is asynchronous, so the loop polls up to 100 times with 200 ms between
        // tries (about 20 s) until both document types appear for the task.
        for (var i = 0; i < 100 && types.Length < 2; i++, await Task.Delay(200))
            types = [.. (await agent.OneCDocumentsAsync()).EnumerateArray()
                .Where(d => d.GetProperty("taskId").GetString() == OneCTaskId).Select(d => d.GetProperty("type").GetString()!)];
        // Acceptance is written before placement.
        Assert.Equal(new[] { "ACCEPTANCE", "PLACEMENT" }, types);
    }

    [Fact]
    public async Task A_scanned_marking_code_is_looked_up_with_its_product_unit_and_placements()
    {
        await agent.ReceivedAsync();
        var phone = await agent.PhoneAsync();

        // The marking code is escaped so its characters survive as one query value.
        var found = await Json(await phone.GetAsync("/api/v1/lookup?code=" + Uri.EscapeDataString(MarkedCode)));

        Assert.Equal("MARKING_CODE", found.GetProperty("kind").GetString());
        Assert.Equal("AAA0001", found.GetProperty("serial").GetString());
        Assert.Equal(MarkedGtin, found.GetProperty("product").GetProperty("gtin").GetString());
        Assert.Equal("A-1", found.GetProperty("unit").GetProperty("location").GetProperty("code").GetString());
        // Both the unit and its single placement are in bin A-1.
        Assert.Equal("A-1", Assert.Single(found.GetProperty("placements").EnumerateArray()).GetProperty("location").GetProperty("code").GetString());
        var bin = await Json(await phone.GetAsync("/api/v1/lookup?code=A-1"));
        Assert.Equal("LOCATION", bin.GetProperty("kind").GetString());
        // The same lookup answers a bin code with kind LOCATION; quantities are sorted so the
        // check does not depend on response order.
        Assert.Equal(new[] { 1m, 6m }, bin.GetProperty("placements").EnumerateArray().Select(p => p.GetProperty("quantity").GetDecimal()).Order());
    }

    [Fact]
    public async Task A_bin_lookup_names_the_product_of_each_placement_and_gives_the_id_a_manual_allocation_takes()
    {
        await agent.ReceivedAsync();
        var phone = await agent.PhoneAsync();
        var product = (await Json(await phone.GetAsync("/api/v1/lookup?code=" + Uri.EscapeDataString(MarkedCode)))).GetProperty("product");
        // Out of A-1's placements, the one holding the scanned product is chosen by product id.
        var placement = (await Json(await phone.GetAsync("/api/v1/lookup?code=A-1"))).GetProperty("placements").EnumerateArray()
            .Single(p => p.GetProperty("productId").GetGuid() == product.GetProperty("id").GetGuid());
        Assert.Equal(product.GetProperty("name").GetString(), placement.GetProperty("productName").GetString());
        var created = await Json(await phone.PostAsync("/api/v1/shipments", new
        {
            number = "ОТГ-Р", vehicle = new { id = "V2", plate = "В456ОР77" }, plannedDate = "2026-12-04",
            stops = new[] { new { sequence = 1, destination = new { name = "Магазин у дома", address = "г. Москва", inn = "7702000003" },
                lines = new[] { new { lineNo = 1, quantity = 1, gtin = MarkedGtin } } } },
        }));
        // A manual allocation names the placement directly, instead of leaving the choice to
        // auto-allocate.
        var allocated = await Json(await phone.PostAsync($"/api/v1/shipments/{created.GetProperty("id")}/allocations",
            new { reservationId = Guid.NewGuid(), lineNo = 1, placementId = placement.GetProperty("id").GetGuid(), quantity = 1 }));
        Assert.Equal("A-1", allocated.GetProperty("stops")[0].GetProperty("lines")[0].GetProperty("allocations")[0].GetProperty("location").GetString());
    }

    [Fact]
    public async Task A_shipment_goes_from_create_through_pick_and_load_to_dispatch_and_a_bin_reserved_elsewhere_refuses_the_pick()
    {
        await agent.ReceivedAsync();
        var phone = await agent.PhoneAsync();
        // The helper creates a one-stop shipment of the counted product, auto-allocates it and
        // confirms the allocation, then returns the shipment.
        async Task<JsonElement> Allocated(string number, int quantity)
        {
            var created = await Json(await phone.PostAsync("/api/v1/shipments", new
            {
                number, vehicle = new { id = "V1", plate = "А123ВС77" }, plannedDate = "2026-12-03",
                stops = new[] { new { sequence = 1, destination = new { name = "Магазин у дома", address = "г. Москва", inn = "7702000003" },
                    lines = new[] { new { lineNo = 1, quantity, gtin = CountedGtin } } } },
            }));
            var id = created.GetProperty("id").GetGuid();
            await Json(await phone.PostAsync($"/api/v1/shipments/{id}/auto-allocate"));
            return await Json(await phone.PostAsync($"/api/v1/shipments/{id}/confirm-allocation"));
        }

        // ОТГ-1 reserves all 6 units in A-1, so auto-allocation for ОТГ-2 has to turn to A-2.
        await Allocated("ОТГ-1", 6);           // takes all of A-1
        var shipment = await Allocated("ОТГ-2", 4);
        var url = $"/api/v1/shipments/{shipment.GetProperty("id")}";
        Assert.Equal("A-2", shipment.GetProperty("stops")[0].GetProperty("lines")[0].GetProperty("allocations")[0].GetProperty("location").GetString());

        // A pick is accepted only from a bin allocated to this shipment; A-1 is reserved for
        // ОТГ-1, so 422 pick.not_allocated_here.
        Assert.Equal("pick.not_allocated_here", await Problem(await phone.PostAsync(url + "/picks",
            new { eventId = Guid.NewGuid(), stopSequence = 1, location = "A-1", lineNo = 1, quantity = 4 }), 422));
        await Json(await phone.PostAsync(url + "/picks", new { eventId = Guid.NewGuid(), stopSequence = 1, location = "A-2", lineNo = 1, quantity = 4 }));
        // The stop is marked picked before loading starts, and loaded before dispatch.
        await Json(await phone.PostAsync(url + "/stops/1/picked"));
        await Json(await phone.PostAsync(url + "/loads", new { eventId = Guid.NewGuid(), stopSequence = 1, vehicle = "V1", lineNo = 1, quantity = 4 }));
        var loaded = await Json(await phone.PostAsync(url + "/stops/1/loaded"));
        // canDispatch turns true once every stop is loaded.
        Assert.True(loaded.GetProperty("canDispatch").GetBoolean());
        var dispatched = await Json(await phone.PostAsync(url + "/dispatch"));

        Assert.Equal("SHIPPED", dispatched.GetProperty("status").GetString());
        // all=true includes shipments that have already been dispatched.
        var listed = (await Json(await phone.GetAsync("/api/v1/shipments?all=true"))).EnumerateArray()
            .Single(s => s.GetProperty("number").GetString() == "ОТГ-2");
        Assert.Equal(4m, listed.GetProperty("loaded").GetDecimal());
    }
}
