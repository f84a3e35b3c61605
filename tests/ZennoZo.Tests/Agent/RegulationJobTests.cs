/*
 * Exercises regulatory profiles and the Честный ЗНАК endpoints on an agent started by
 * AgentHost.StartAsync and disposed by await using when each test ends. The first test takes one
 * profile for the Milk GTIN through create, update, resolve, a refused unknown mode, retire, a
 * refresh from Честный ЗНАК and the per-GTIN history. The second stores Честный ЗНАК settings that
 * point at the crpt stub, checks signing and the connection, and looks up a code and a product. It
 * then posts an acceptance document twice, first as a preview and then as a real send, and reads
 * its status back by operation id.
 */
using System.Net.Http.Json;

namespace ZennoZo.Tests.Agent;

/// <summary>Regulatory profiles and Честный ЗНАК through the started agent, against the True API stand-in.</summary>
public sealed class RegulationJobTests
{
    /// <summary>
    /// The code lookup for Code is expected to return Milk as its gtin, and the product lookup for
    /// Milk the milk group.
    /// </summary>
    const string Milk = "04600000000015", Code = "010460000000001521MLK001";

    [Fact]
    public async Task Profiles_are_created_updated_resolved_retired_and_refreshed_from_chestny_znak()
    {
        await using var agent = await AgentHost.StartAsync();
        // Profile bodies differ only in chestnyZnakMode, so create, update and the refused request
        // share every other field.
        object Profile(string mode) => new
        {
            gtin = Milk, chestnyZnakMode = mode, chestnyZnakGroup = "milk", mercuryRequired = false, etrnRequired = false,
            operations = new[] { "RECEIVING", "SHIPPING" }, reason = "проверка", untilRevoked = true,
        };

        var created = await agent.PostAsync("regulatory-profiles", Profile("QUANTITY"));
        var id = created.GetProperty("id").GetGuid();
        // The update switches QUANTITY to INDIVIDUAL. The resolve for RECEIVING, one of the
        // profile's operations, must then report Честный ЗНАК as required in INDIVIDUAL mode, so
        // it reads the updated profile.
        var updated = await agent.PutAsync($"regulatory-profiles/{id}", Profile("INDIVIDUAL"));
        Assert.Equal("INDIVIDUAL", updated.GetProperty("chestnyZnakMode").GetString());
        var resolved = await agent.GetAsync($"regulatory-profiles/resolve?gtin={Milk}&operation=RECEIVING");
        Assert.True(resolved.GetProperty("chestnyZnakRequired").GetBoolean());
        Assert.Equal("INDIVIDUAL", resolved.GetProperty("chestnyZnakMode").GetString());

        // The raw client is used because a refusal is expected. AgentHost.Refusal reads the status
        // and error code: 422 with regulation.invalid_mode for the unknown SOMETIMES mode.
        var bad = await AgentHost.Refusal(await agent.Client.PostAsJsonAsync("regulatory-profiles", Profile("SOMETIMES")));
        Assert.Equal((422, "regulation.invalid_mode"), (bad.Status, bad.Code));

        // Retire takes the updated profile's id and a reason and leaves the profile with status
        // RETIRED.
        var retired = await agent.PostAsync($"regulatory-profiles/{updated.GetProperty("id").GetGuid()}/retire", new { reason = "снят" });
        Assert.Equal("RETIRED", retired.GetProperty("status").GetString());

        var refreshed = await agent.PostAsync("regulatory-profiles/chestny-znak/refresh", new { gtin = Milk });
        // Assert.Single fails on zero or several results, so the refresh must return exactly one
        // entry, for Milk.
        Assert.Equal(Milk, Assert.Single(refreshed.EnumerateArray()).GetProperty("gtin").GetString());
        // A card that is not ready for circulation writes no profile.
        var notReady = await agent.PostAsync("regulatory-profiles/chestny-znak/refresh", new { gtin = "04600000000039" });
        // The refresh still returns one entry for a card that is not ready, with status NOT_FOUND
        // in place of a profile.
        Assert.Equal("NOT_FOUND", Assert.Single(notReady.EnumerateArray()).GetProperty("status").GetString());
        var history = await agent.GetAsync($"regulatory-profiles/history?gtin={Milk}");
        // After the refresh, the history for Milk must show Честный ЗНАК as configured and a
        // lastCheck that is not JSON null.
        Assert.True(history.GetProperty("chestnyZnakConfigured").GetBoolean());
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, history.GetProperty("lastCheck").ValueKind);
    }

    [Fact]
    public async Task Chestny_znak_settings_signing_connection_code_product_and_an_acceptance_document()
    {
        await using var agent = await AgentHost.StartAsync();

        var settings = await agent.GetAsync("settings/chestny-znak");
        // Settings must report a valid configuration even before any save; the whole body is
        // printed if they do not.
        Assert.True(settings.GetProperty("configurationValid").GetBoolean(), settings.ToString());
        // The save points baseUrl at the crpt stub and uses the host's certificate, a Local signer
        // and the Sandbox environment; the reply must name "stored" as the settings source.
        var saved = await agent.PutAsync("settings/chestny-znak", new
        {
            enabled = true, environment = "Sandbox", inn = AgentHost.Inn, certificateThumbprint = agent.Certificate.Thumbprint,
            signerMode = "Local", productGroups = new[] { "milk", "water" }, baseUrl = agent.Stubs.For("crpt").ToString(),
        });
        Assert.Equal("stored", saved.GetProperty("settingsSource").GetString());
        // A body with only enabled and a three-digit INN is refused with 400.
        var invalid = await AgentHost.Refusal(await agent.Client.PutAsJsonAsync("settings/chestny-znak", new { enabled = true, inn = "123" }));
        Assert.Equal(400, invalid.Status);

        var certificates = await agent.GetAsync("signing/certificates");
        Assert.Contains(certificates.GetProperty("certificates").EnumerateArray(),
            c => c.GetProperty("thumbprint").GetString() == agent.Certificate.Thumbprint);
        var selfTest = await agent.PostAsync("signing/test", new { includeTestSignature = true });
        Assert.True(selfTest.GetProperty("ok").GetBoolean(), selfTest.ToString());

        var connection = await agent.PostAsync("integrations/chestny-znak/test");
        Assert.True(connection.GetProperty("connected").GetBoolean(), connection.ToString());
        var code = await agent.GetAsync($"integrations/chestny-znak/codes?code={Code}");
        Assert.Equal(Milk, code.GetProperty("gtin").GetString());
        var product = await agent.GetAsync($"integrations/chestny-znak/products/{Milk}");
        Assert.Equal("milk", product.GetProperty("productGroup").GetString());

        // Two codes are accepted and one rejected. dryRun is a nullable bool left null, so the
        // first post sends no explicit choice.
        var document = new
        {
            productGroup = "milk", shipmentDocumentId = "7f9c2b1e-4d3a-4c5b-9e8f-000000000001", senderInn = "5001000002",
            transferDate = DateTimeOffset.UtcNow.AddDays(-1), documentNumber = "УПД-4512", documentDate = DateTimeOffset.UtcNow.AddDays(-2),
            turnoverType = "SELLING", acceptedCodes = new[] { Code, "010460000000001521MLK002" },
            rejectedCodes = new[] { "010460000000001521MLK003" }, dryRun = (bool?)null,
        };
        var preview = await agent.PostAsync("integrations/chestny-znak/documents/acceptance", document);
        // With dryRun null the reply reports dryRun true, so leaving the flag out yields a
        // preview.
        Assert.True(preview.GetProperty("dryRun").GetBoolean());
        // A with expression on the anonymous object copies every field and changes only dryRun, to
        // false.
        var submitted = await agent.PostAsync("integrations/chestny-znak/documents/acceptance", document with { dryRun = (bool?)false });
        var operationId = submitted.GetProperty("operationId").GetString();
        // The status is read by operation id with the milk product group as the pg query and must
        // echo the same id.
        var status = await agent.GetAsync($"integrations/chestny-znak/documents/{operationId}?pg=milk");
        Assert.Equal(operationId, status.GetProperty("operationId").GetString());
    }
}
