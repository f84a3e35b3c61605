/*
 * Drives a warehouse through the phone client (receipt, allocation, picking, loading, dispatch)
 * and then checks the regulatory jobs that follow, through the agent host's admin routes. The
 * helpers chain: LoadedAsync builds and loads a one-stop shipment, DispatchedAsync dispatches it,
 * and SubmittedWaybillAsync adds a regulatory profile, receives, dispatches, drafts the ЭТрН
 * waybill and submits it. RefreshedAsync then polls that waybill until it reaches a stage. Each
 * test owns its SkladAgent: it calls InitializeAsync first and DisposeAsync in finally, so no
 * state is shared between tests.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ZennoZo.Adapters.Mercury.Fake;
using ZennoZo.Tests.Sklad;
using static ZennoZo.Tests.Sklad.SkladAgent;

namespace ZennoZo.Tests.Agent;

/// <summary>The regulatory jobs that follow a receipt and a dispatched shipment: Меркурий, ЭТрН, ЭДО seller title.</summary>
public sealed class DispatchJobTests
{
    /// <summary>Four of the counted goods shipped to the shop of the 1С order and dispatched.</summary>
    static async Task<JsonElement> DispatchedAsync(SkladAgent sklad) =>
        await Json(await (await sklad.PhoneAsync()).PostAsync(await LoadedAsync(sklad) + "/dispatch"));

    /// <summary>The shipment picked and loaded; returns its terminal route.</summary>
    static async Task<string> LoadedAsync(SkladAgent sklad)
    {
        // The same phone client is used for every warehouse step of the shipment below.
        var phone = await sklad.PhoneAsync();
        // One stop with one line of 4 units of CountedGtin; the destination carries an ЭТрН
        // participant id and Меркурий GUIDs besides the usual name, address, INN and KPP.
        var created = await Json(await phone.PostAsync("/api/v1/shipments", new
        {
            number = "ОТГ-1", vehicle = new { id = "V1", plate = "А123ВС77" }, plannedDate = "2026-12-03",
            driver = new { name = "Петров Пётр Петрович", licenseNumber = "77 00 123456", phone = "+79001234567" },
            carrier = new { name = "ООО «Перевозчик»", inn = "7812345678", kpp = "781201001", etrnParticipantId = "2AE-7812345678-781201001-201912190532201100003" },
            consignor = new { name = "ООО «ЗенноЗо Склад»", address = "Московская обл., г. Химки, ул. Складская, 5", inn = AgentHost.Inn },
            stops = new[] { new { sequence = 1, destination = new { name = "ООО «Магазин у дома»", address = "г. Москва, ул. Садовая, 10", inn = "7702000003",
                    kpp = "770201001", etrnParticipantId = "2BM-7702000003-770201001-201912190532201100004",
                    mercuryBusinessEntityGuid = "9e2f0b31-4a5b-4c6d-9e7f-2a3b4c5d6e01", mercuryEnterpriseGuid = "9e2f0b31-4a5b-4c6d-9e7f-2a3b4c5d6e11" },
                lines = new[] { new { lineNo = 1, quantity = 4, gtin = CountedGtin } } } },
        }));
        // The id from the create response forms the base route; every later step appends to it,
        // and it is also the return value.
        var url = $"/api/v1/shipments/{created.GetProperty("id")}";
        // auto-allocate proposes bins and confirm-allocation fixes them; the confirmed view is the
        // one that names the chosen bin.
        await Json(await phone.PostAsync(url + "/auto-allocate"));
        var allocated = await Json(await phone.PostAsync(url + "/confirm-allocation"));
        var bin = allocated.GetProperty("stops")[0].GetProperty("lines")[0].GetProperty("allocations")[0].GetProperty("location").GetString();
        // The whole 4 units are picked at once; each event gets a fresh eventId.
        await Json(await phone.PostAsync(url + "/picks", new { eventId = Guid.NewGuid(), stopSequence = 1, location = bin, lineNo = 1, quantity = 4 }));
        // The steps run in a fixed order: pick, mark the stop picked, load, mark it loaded.
        await Json(await phone.PostAsync(url + "/stops/1/picked"));
        // The vehicle "V1" matches the vehicle id given when the shipment was created.
        await Json(await phone.PostAsync(url + "/loads", new { eventId = Guid.NewGuid(), stopSequence = 1, vehicle = "V1", lineNo = 1, quantity = 4 }));
        await Json(await phone.PostAsync(url + "/stops/1/loaded"));
        // The helper stops short of dispatch, so callers decide: DispatchedAsync dispatches, and
        // the Меркурий test expects the dispatch to be refused.
        return url;
    }

    /// <summary>The ЭТрН signer and title profile set; with <paramref name="measures"/> (product id → unit measures), the warehouse address too.</summary>
    static async Task EtrnSettingsAsync(AgentHost agent, JsonObject? measures = null)
    {
        // The current settings are read back as a JsonNode, so the PUT resends every field
        // unchanged apart from the ones set below.
        var settings = JsonNode.Parse((await agent.GetAsync("etrn/settings")).GetProperty("settings").GetRawText())!;
        (settings["signerName"], settings["signerPosition"]) = ("Иванов Иван Иванович", "Кладовщик");
        var profile = settings["titleProfile"]!;
        (profile["contactPhone"], profile["packageKindCode"]) = ("+74950000000", "BX");
        profile["defaultVehicle"] = new JsonObject
        {
            ["type"] = "Грузовой автомобиль", ["ownership"] = "1", ["capacityTonnes"] = 5, ["volumeM3"] = 20, ["brand"] = "ГАЗель",
        };
        // Without measures, productMeasures and loadingAddress keep whatever the agent already
        // had.
        if (measures is not null) (settings["productMeasures"], settings["loadingAddress"]) = (measures, "Московская обл., г. Химки, ул. Складская, 5");
        await agent.PutAsync("etrn/settings", settings);
    }

    /// <summary>The counted goods received and dispatched under ЭТрН, and the waybill's title 1 submitted; returns the shipment and the waybill.</summary>
    static async Task<(Guid Shipment, Guid Waybill)> SubmittedWaybillAsync(SkladAgent sklad)
    {
        var agent = sklad.Host;
        // The profile makes ЭТрН required and Меркурий not, with Честный знак in QUANTITY mode for
        // group "water"; it is posted before the goods are received.
        await agent.PostAsync("regulatory-profiles", new
        {
            gtin = CountedGtin, chestnyZnakMode = "QUANTITY", chestnyZnakGroup = "water", mercuryRequired = false, etrnRequired = true,
            reason = "маркировка", untilRevoked = true,
        });
        await sklad.ReceivedAsync();
        // The dispatch response carries the shipment id that the ЭТрН routes below take.
        var shipmentId = (await DispatchedAsync(sklad)).GetProperty("id").GetGuid();

        // The product id comes from the shipment view because the draft's measures are keyed by
        // product.
        var productId = (await Json(await (await sklad.PhoneAsync()).GetAsync($"/api/v1/shipments/{shipmentId}")))
            .GetProperty("stops")[0].GetProperty("lines")[0].GetProperty("productId").GetGuid();
        // The settings are set without measures; the measures go with the drafts request instead.
        await EtrnSettingsAsync(agent);
        // Per-unit measures: 0.55 kg gross, 0.5 kg net, 0.0006 m³, 12 units to a package.
        var drafts = await agent.PostAsync($"etrn/shipments/{shipmentId}/drafts", new
        {
            productMeasures = new[] { new { productId, grossKg = 0.55m, netKg = 0.5m, volumeM3 = 0.0006m, unitsPerPackage = 12m } },
        });
        // The drafts response can be an array or a single object; either way the first document is
        // used.
        var document = drafts.ValueKind == JsonValueKind.Array ? drafts[0] : drafts;
        var id = document.GetProperty("document").GetProperty("id").GetGuid();
        // The returned id is the waybill's own id (under "document"), not the shipment's.
        await agent.PostAsync($"etrn/documents/{id}/submit");
        return (shipmentId, id);
    }

    /// <summary>The waybill refreshed (each refresh reads the platform's new events) until it reaches <paramref name="stage"/>, at most
    /// ten times; a refresh that the background round overtook on the same waybill (409) counts as one.</summary>
    static async Task<JsonElement> RefreshedAsync(AgentHost agent, Guid id, string stage)
    {
        // A default JsonElement has ValueKind Undefined, so the loop always makes at least one
        // refresh.
        var document = default(JsonElement);
        // The loop ends once the stage matches or after ten attempts; a 409 response is not read,
        // yet it still uses up an attempt, and if all ten get 409 the default element is returned.
        for (var i = 0; i < 10 && (document.ValueKind != JsonValueKind.Object || document.GetProperty("stage").GetString() != stage); i++)
            if (await agent.Client.PostAsync($"etrn/documents/{id}/refresh", null) is { StatusCode: not System.Net.HttpStatusCode.Conflict } response)
                document = await Json(response);
        return document;
    }

    /// <summary>
    /// A Меркурий-controlled good: its incoming эВСД is matched to the receipt, the loaded shipment
    /// cannot be dispatched without an outgoing эВСД, and a loss is recorded.
    /// </summary>
    [Fact]
    public async Task Mercury_demo_vsd_is_matched_to_the_receipt_the_shipment_waits_for_its_vsd_and_a_loss_is_recorded()
    {
        var sklad = new SkladAgent();
        await sklad.InitializeAsync();
        try
        {
            var agent = sklad.Host;
            // The profile requires Меркурий only, with no Честный знак marking.
            await agent.PostAsync("regulatory-profiles", new
            {
                gtin = CountedGtin, chestnyZnakMode = "NONE", mercuryRequired = true, etrnRequired = false, reason = "ветконтроль", untilRevoked = true,
            });
            var taskId = (await sklad.ReceivedAsync()).GetProperty("id").GetGuid();

            // The receipt's Меркурий view is read once before the demo эВСД is asked for.
            await agent.GetAsync($"mercury/receipts/{taskId}");
            // The demo creates exactly one incoming эВСД for the task; one processing round then
            // matches it to the receipt.
            Assert.Equal(1, (await agent.PostAsync("mercury/demo/incoming", new { taskId })).GetProperty("created").GetInt32());
            await agent.PostAsync("mercury/process");
            var receipt = await agent.GetAsync($"mercury/receipts/{taskId}");
            var vsd = receipt.GetProperty("documents")[0];
            // Сопоставленный с приёмкой эВСД гасится очередью; перепривязать его уже нельзя.
            var again = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync(
                $"mercury/incoming/{vsd.GetProperty("id").GetGuid()}/confirm", new { taskId, lineNo = 2 }));
            Assert.Equal((422, "mercury.vsd_in_progress"), (again.Status, again.Code));
            // The incoming list still holds the document after the refused confirm.
            Assert.NotEqual(0, (await agent.GetAsync("mercury/incoming")).GetArrayLength());

            // Рейс под ветконтролем не уходит, пока Меркурий не оформил исходящий эВСД.
            var url = await LoadedAsync(sklad);
            var phone = await sklad.PhoneAsync();
            Assert.Equal("shipment.mercury_not_issued", await Problem(await phone.PostAsync(url + "/dispatch"), 422));
            // The slice drops the "/api/v1/" prefix, so "/api/v1/shipments/{id}" becomes the route
            // "mercury/shipments/{id}".
            var view = await agent.GetAsync($"mercury/{url["/api/v1/".Length..]}");
            Assert.Equal(1, view.GetProperty("stops").GetArrayLength());

            var productId = (await Json(await phone.GetAsync(url))).GetProperty("stops")[0].GetProperty("lines")[0].GetProperty("productId").GetGuid();
            // A loss of 1 unit is recorded; the assertion finds it in the list by its returned id.
            var disposition = await agent.PostAsync("mercury/dispositions", new { kind = "LOSS", productId, quantity = 1m, reason = "бой" });
            Assert.Contains((await agent.GetAsync("mercury/dispositions")).EnumerateArray(),
                d => d.GetProperty("id").GetGuid() == disposition.GetProperty("id").GetGuid());
        }
        finally { await sklad.DisposeAsync(); }
    }

    /// <summary>
    /// An outgoing эВСД is issued, annulled and issued again; the stock it held returns to the
    /// journal entry in between.
    /// </summary>
    [Fact]
    public async Task Mercury_stock_of_an_annulled_outgoing_vsd_is_available_again()
    {
        var sklad = new SkladAgent();
        await sklad.InitializeAsync();
        try
        {
            var agent = sklad.Host;
            // The fake adapter's ProcessingPolls is set to 0 before any Меркурий work starts.
            agent.Services.GetRequiredService<FakeMercuryAdapter>().ProcessingPolls = 0;
            await agent.PostAsync("regulatory-profiles", new
            {
                gtin = CountedGtin, chestnyZnakMode = "NONE", mercuryRequired = true, etrnRequired = false, reason = "ветконтроль", untilRevoked = true,
            });
            var taskId = (await sklad.ReceivedAsync()).GetProperty("id").GetGuid();
            await agent.GetAsync($"mercury/receipts/{taskId}");
            await agent.PostAsync("mercury/demo/incoming", new { taskId });
            await agent.PostAsync("mercury/process");
            var url = await LoadedAsync(sklad);
            // The same prefix slicing as above gives "mercury/shipments/{id}".
            var shipment = "mercury/" + url["/api/v1/".Length..];
            // Очередь Меркурия прогоняется, пока вид рейса не дойдёт до ожидаемого.
            async Task ProcessUntilAsync(Func<JsonElement, bool> done)
            {
                // Each pass reads the view before processing, at most 100 passes 200 ms apart
                // (about 20 s); the helper never fails by itself, and the assertions after it
                // catch a state that was never reached.
                for (var i = 0; i < 100 && !done(await agent.GetAsync(shipment)); i++, await Task.Delay(200))
                    await agent.PostAsync("mercury/process");
            }
            // Stop 1 reaching SUCCEEDED is what the test waits on after the first issue, and again
            // after the rebuild.
            await ProcessUntilAsync(v => v.GetProperty("stops")[0].GetProperty("state").GetString() == "SUCCEEDED");

            // Аннулированный эВСД вернул 4 шт в запись журнала (10); выбранное под него больше не держит остаток.
            await agent.PostAsync(shipment + "/annul", new { reason = "ошибка" });
            // The annulment has finished once the view's current document is null; the rebuild is
            // posted only after that.
            await ProcessUntilAsync(v => v.GetProperty("current").ValueKind == JsonValueKind.Null);
            await agent.PostAsync(shipment + "/rebuild", new { reason = "заново" });
            Assert.Equal(10m, (await agent.GetAsync(shipment + "/stops/1/candidates"))[0].GetProperty("available").GetDecimal());

            // Новый эВСД на 4 шт оформлен: в журнале 6, и списание 6 не отказано.
            await ProcessUntilAsync(v => v.GetProperty("stops")[0].GetProperty("state").GetString() == "SUCCEEDED");
            var productId = (await Json(await (await sklad.PhoneAsync()).GetAsync(url))).GetProperty("stops")[0].GetProperty("lines")[0].GetProperty("productId").GetGuid();
            var loss = await agent.PostAsync("mercury/dispositions", new { kind = "LOSS", productId, quantity = 6m, reason = "бой" });
            // A null note means the loss of 6 was accepted: 10 returned by the annulment, minus 4
            // for the new эВСД.
            Assert.Null(loss.GetProperty("note").GetString());
        }
        finally { await sklad.DisposeAsync(); }
    }

    /// <summary>
    /// A marked shipment under ЭТрН gets its T1 submitted and refreshed past Draft, and then an ЭДО
    /// seller title for its stop.
    /// </summary>
    [Fact]
    public async Task A_dispatched_marked_shipment_gets_its_etrn_t1_submitted_and_refreshed_and_an_edo_seller_title()
    {
        var sklad = new SkladAgent();
        await sklad.InitializeAsync();
        try
        {
            var agent = sklad.Host;
            var (shipmentId, id) = await SubmittedWaybillAsync(sklad);
            // The platform takes T1 a moment after the submit; the carrier's T2 may already have moved it past Issued.
            var refreshed = await RefreshedAsync(agent, id, "Issued");
            // Only "not Draft" is asserted, because the refresh may already have seen a stage
            // later than Issued.
            Assert.NotEqual("Draft", refreshed.GetProperty("stage").GetString());

            // The ЭДО fake provider signs with the agent's own certificate, chosen by thumbprint.
            await agent.PutAsync("edo/settings", new
            {
                provider = "fake", organizationName = "ООО «ЗенноЗо Склад»", inn = AgentHost.Inn,
                certificateThumbprint = agent.Certificate.Thumbprint, signerName = "Иванов Иван Иванович", signerPosition = "Кладовщик",
            });
            var seller = await agent.PostAsync($"edo/shipments/{shipmentId}/stops/1/seller-title", new
            {
                prices = new[] { new { lineNo = 1, price = 30m, vatRate = "20%" } },
            });
            Assert.True(seller.GetProperty("created").GetBoolean());
            // The new title is found in the title list by the operation id the seller-title call
            // returned.
            Assert.Contains((await agent.GetAsync("edo/titles")).EnumerateArray(),
                t => t.GetProperty("operationId").GetGuid() == seller.GetProperty("operation").GetProperty("operationId").GetGuid());
        }
        finally { await sklad.DisposeAsync(); }
    }

    [Fact]
    public async Task An_outgoing_waybill_follows_the_carriers_t2_to_the_next_stage()
    {
        var sklad = new SkladAgent();
        await sklad.InitializeAsync();
        try
        {
            var (_, id) = await SubmittedWaybillAsync(sklad);
            // The stand-ins' carrier answers with T2 and T4, the customer with T3: none of them is ours to build.
            var document = await RefreshedAsync(sklad.Host, id, "Completed");
            Assert.Equal("Completed", document.GetProperty("stage").GetString());
            Assert.False(string.IsNullOrEmpty(document.GetProperty("waybillUid").GetString()));
            // Only titles from the counterparty are kept, and Assert.Equal compares the sequence
            // in order, so they must come as T2, T3, T4.
            Assert.Equal(["T2", "T3", "T4"], document.GetProperty("titles").EnumerateArray()
                .Where(t => t.GetProperty("origin").GetString() == "Counterparty").Select(t => t.GetProperty("kind").GetString()));
        }
        finally { await sklad.DisposeAsync(); }
    }

    /// <summary>
    /// An incoming waybill from the platform is linked to a receipt task, and the T3 built for it
    /// ends up accepted.
    /// </summary>
    [Fact]
    public async Task An_incoming_waybill_linked_to_its_receipt_gets_its_t3_built_and_sent()
    {
        var sklad = new SkladAgent();
        await sklad.InitializeAsync();
        try
        {
            var agent = sklad.Host;
            var received = await sklad.ReceivedAsync();
            // Measures are keyed by each received line's product id: 1.05 kg gross and 12 units to
            // a package; EtrnSettingsAsync also sets the loading address when measures are given.
            var measures = new JsonObject();
            foreach (var line in received.GetProperty("lines").EnumerateArray())
                measures[line.GetProperty("productId").GetString()!] = new JsonObject { ["grossKg"] = 1.05m, ["unitsPerPackage"] = 12m };
            await EtrnSettingsAsync(agent, measures);
            // The agent's background round takes the incoming waybills in.
            var id = Guid.Empty;
            // Up to 30 polls one second apart; FirstOrDefault yields Guid.Empty while no waybill
            // numbered ТН-501 has arrived, which keeps the loop going.
            for (var i = 0; i < 30 && id == Guid.Empty; i++, await Task.Delay(1000))
                id = (await agent.GetAsync("etrn/documents")).EnumerateArray()
                    .Where(d => d.GetProperty("number").GetString() == "ТН-501").Select(d => d.GetProperty("id").GetGuid()).FirstOrDefault();

            // The link to the receipt task is made before the submit, and the T3 is built from it.
            await agent.PostAsync($"etrn/documents/{id}/receipt", new { taskId = received.GetProperty("id").GetGuid() });
            // The background round queues the prepared T3 too; a submit that it overtook (409) leaves the sending to it.
            var submitted = await agent.Client.PostAsync($"etrn/documents/{id}/submit", null);
            // The response body is the assertion message, so an unexpected refusal shows its
            // reason.
            Assert.True(submitted.IsSuccessStatusCode || submitted.StatusCode == System.Net.HttpStatusCode.Conflict, await submitted.Content.ReadAsStringAsync());
            // Our T3 accepted, the stand-ins' carrier answers with T4.
            var document = await RefreshedAsync(agent, id, "Completed");
            Assert.Equal("Completed", document.GetProperty("stage").GetString());
            // The T3 must be our own title and must have reached Succeeded.
            Assert.Contains(document.GetProperty("titles").EnumerateArray(), t => t.GetProperty("kind").GetString() == "T3"
                && t.GetProperty("origin").GetString() == "Ours" && t.GetProperty("status").GetString() == "Succeeded");
        }
        finally { await sklad.DisposeAsync(); }
    }
}
