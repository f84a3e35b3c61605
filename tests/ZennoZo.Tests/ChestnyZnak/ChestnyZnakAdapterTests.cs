/*
 * Exercises ChestnyZnakAdapter over HTTP against StubServer. It covers the connection test, code
 * and product lookups, the prepare, sign and submit path of an acceptance document, and the
 * recovery of a create call whose answer was lost. Every test builds its adapter through Adapter,
 * which points at the server's crpt endpoint, signs with the test certificate from the CurrentUser
 * store and writes to an audit log that discards everything. InitializeAsync must run first so the
 * participant data carries the certificate's ИНН. DisposeAsync stops the server and disposes the
 * certificate.
 */
using System.Text.Json.Nodes;
using ZennoZo.Adapters.ChestnyZnak;
using ZennoZo.Adapters.ChestnyZnak.Documents;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Audit;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Tests.Signing;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.ChestnyZnak;

/// <summary>
/// ChestnyZnakAdapter against the True API stand-in, signing with a test certificate in
/// CurrentUser\My through the local signer. The stand-in knows the certificate's ИНН as our own.
/// </summary>
public sealed class ChestnyZnakAdapterTests : IAsyncLifetime
{
    const string Inn = "7700000000"; // the ИНН in StoreCertificate's subject
    const string Shipment = "7f9c2b1e-4d3a-4c5b-9e8f-000000000001";
    /// <summary>
    /// Acceptance accepts Milk1 and Milk2 and rejects Milk3; the ownership checks after submission
    /// rely on that split.
    /// </summary>
    const string Milk1 = "010460000000001521MLK001", Milk2 = "010460000000001521MLK002", Milk3 = "010460000000001521MLK003";

    /// <summary>
    /// The adapter's options select this certificate for signing by its thumbprint.
    /// </summary>
    readonly StoreCertificate _cert = new();
    StubServer _stub = null!;

    public async Task InitializeAsync()
    {
        var data = StubServer.SampleData();
        // Replaces every 7701000001 in the crpt sample with Inn through a text replace on the
        // serialized JSON, so the participant matches the signing certificate.
        data["crpt"] = JsonNode.Parse(data["crpt"]!.ToJsonString().Replace("7701000001", Inn));
        _stub = await StubServer.StartAsync(data);
    }

    public async Task DisposeAsync()
    {
        await _stub.DisposeAsync();
        _cert.Dispose();
    }

    /// <summary>
    /// inn and handler let a test sign in under another ИНН or intercept the HTTP traffic; with no
    /// handler a plain HttpClient is used. The last delegate only returns a completed task.
    /// </summary>
    ChestnyZnakAdapter Adapter(string inn = Inn, HttpMessageHandler? handler = null) => new(
        () => new ChestnyZnakOptions
        {
            Enabled = true, BaseUrl = _stub.For("crpt").ToString(), Inn = inn,
            CertificateThumbprint = _cert.Thumbprint, ProductGroupCodes = ["milk"],
        },
        handler is null ? new HttpClient() : new HttpClient(handler),
        new CryptoProLocalSignatureProvider(
            () => new SigningOptions { Stores = ["CurrentUser"], Strategy = SigningStrategy.CryptoApi }, () => DateTimeOffset.UtcNow),
        new Audit(), new Clock(), [new LpAcceptGoodsDocumentBuilder()], (_, _) => Task.CompletedTask);

    /// <summary>
    /// Dates are relative to now: the document is two days back and the transfer one day back.
    /// RelatedDocumentId is Shipment, the value FindSubmittedAsync later searches by.
    /// </summary>
    static RegulatoryDocumentRequest Acceptance() => new(
        Guid.NewGuid(), RegulatoryOperationKind.Acceptance, "milk", [Milk1, Milk2],
        new RegulatoryParty("5001000002", "ООО «Молочный завод»"), "УПД-4512", DateTimeOffset.UtcNow.AddDays(-2),
        RejectedCodes: [Milk3], RelatedDocumentId: Shipment, TransferDate: DateTimeOffset.UtcNow.AddDays(-1),
        OccurredAt: DateTimeOffset.UtcNow);

    [Fact]
    public async Task Connection_test_signs_in_and_finds_the_participant_with_its_groups()
    {
        var result = await Adapter().TestConnectionAsync();

        Assert.True(result.Connected, result.Error?.Message);
        foreach (var step in new[] { "auth-key", "signature", "sign-in", "participant", "product-groups" })
            Assert.Contains(result.Checks!, c => c.Key == step && c.Ok);
        Assert.True(DateTimeOffset.Parse(result.Details["tokenExpiresAt"]) > DateTimeOffset.UtcNow.AddHours(9));
    }

    [Fact]
    public async Task Sign_in_refused_for_an_unregistered_participant_stops_the_chain()
    {
        var participants = _stub.Data["crpt"]!["participants"]!.AsArray();
        // Removes our own participant from the live server data, so this test's sign-in is
        // refused.
        participants.Remove(participants.Single(p => (string?)p!["inn"] == Inn));

        var result = await Adapter().TestConnectionAsync();

        Assert.False(result.Connected);
        // The chain stops at the first refused step: signature passes, sign-in fails, and
        // participant is reported as skipped rather than failed.
        Assert.Equal(("SIGN_IN_REJECTED", RegulatoryErrorKind.Unauthorized), (result.Error!.Code, result.Error.Kind));
        Assert.Contains(result.Checks!, c => c.Key == "signature" && c.Ok);
        Assert.Contains(result.Checks!, c => c.Key == "sign-in" && !c.Ok);
        Assert.Contains(result.Checks!, c => c.Key == "participant" && c.Skipped);
    }

    [Fact]
    public async Task Code_status_product_card_and_codes_checked_against_an_expectation()
    {
        var adapter = Adapter();

        // A GS separator and another element follow the code, and the lookup must still find
        // Milk1; the GTIN comes back as 14 digits.
        var status = await adapter.GetCodeStatusAsync(Milk1 + "\u001D91EE07");
        Assert.Equal((MarkingCodeStatus.Introduced, "5001000002", "04600000000015"),
            (status.Value!.Status, status.Value.OwnerInn, status.Value.Gtin));

        var product = await adapter.GetProductAsync("4600000000015");
        Assert.True(product.Value!.Found);
        Assert.Equal(("Молоко 3,2% 1 л", "milk", true), (product.Value.Name, product.Value.ProductGroup, product.Value.ReadyForCirculation));

        // Each code is judged on its own. MLK004 is out of circulation and has a GTIN other than
        // the expected one; NOPE is unknown, so it gets only NotFound.
        var checks = await adapter.CheckCodesAsync(["010460000000001521MLK004", "010460000000001521NOPE"],
            new CodeExpectation(OwnerInn: "5001000002", Gtin: "04600000000022"));
        Assert.Equal([CodeProblem.NotInCirculation, CodeProblem.WrongGtin], checks.Value![0].Problems);
        Assert.Equal([CodeProblem.NotFound], checks.Value[1].Problems);
    }

    [Fact]
    public async Task Acceptance_prepared_signed_submitted_and_its_status_read()
    {
        var adapter = Adapter();

        var prepared = adapter.PrepareDocument(Acceptance());
        Assert.Equal("LP_ACCEPT_GOODS", prepared.Value!.DocumentType);
        var signature = await adapter.SignDocumentAsync(prepared.Value);
        Assert.True(signature.Succeeded, signature.Error?.Message);
        // The signature is passed in together with the same prepared document it was made for,
        // plus a fresh Guid for this submission.
        var receipt = await adapter.SubmitPreparedAsync(prepared.Value, signature.Value!, Guid.NewGuid());
        Assert.True(receipt.Succeeded, receipt.Error?.Message);

        var status = await adapter.GetOperationStatusAsync(receipt.Value!.OperationId, "milk");
        Assert.Equal((RegulatoryOperationState.Completed, "LP_ACCEPT_GOODS"), (status.Value!.State, status.Value.ProviderDocumentType));
        // Ownership moves to Inn only for the accepted codes; the rejected Milk3 stays with the
        // supplier 5001000002.
        Assert.Equal(Inn, (await adapter.GetCodeStatusAsync(Milk1)).Value!.OwnerInn);
        Assert.Equal("5001000002", (await adapter.GetCodeStatusAsync(Milk3)).Value!.OwnerInn);
    }

    [Fact]
    public async Task A_create_whose_answer_is_lost_may_have_been_applied_and_is_found_again_by_doc_list()
    {
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        // LoseAnswer lets the create request reach the server and then throws, so the document
        // exists there even though the adapter saw no reply.
        var adapter = Adapter(handler: new LoseAnswer("lk/documents/create"));

        var sent = await adapter.SubmitDocumentAsync(Acceptance());

        // The error is Unavailable and sets MayHaveBeenApplied, which tells the caller the
        // document may exist.
        Assert.Equal((RegulatoryErrorKind.Unavailable, true), (sent.Error!.Kind, sent.Error.MayHaveBeenApplied));
        // Searches by kind, product group and the Shipment relation, within a window that starts a
        // minute before the call.
        var found = await adapter.FindSubmittedAsync(
            new RegulatoryDocumentLookup(RegulatoryOperationKind.Acceptance, "milk", Shipment, since));
        Assert.Equal(RegulatoryOperationState.Completed, found.Value!.State);
        Assert.Equal(Inn, (await adapter.GetCodeStatusAsync(Milk2)).Value!.OwnerInn);
    }

    /// <summary>Passes the request on, then drops the answer of the calls under <paramref name="path"/>.</summary>
    sealed class LoseAnswer(string path) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Sends first and throws only after the server has answered, so the caller cannot know the
        /// outcome; other paths pass through untouched.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (request.RequestUri!.AbsolutePath.Contains(path)) throw new HttpRequestException("connection reset");
            return response;
        }
    }

    sealed class Audit : IAuditLog
    {
        /// <summary>
        /// Discards every event; RecentAsync always returns an empty list.
        /// </summary>
        public Task WriteAsync(AuditEvent auditEvent, CancellationToken ct = default) => Task.CompletedTask;
        public Task<IReadOnlyList<AuditEvent>> RecentAsync(int limit, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AuditEvent>>([]);
    }

    sealed class Clock : IClock
    {
        /// <summary>
        /// Uses real time, since the request dates and the token expiry check in these tests are
        /// relative to now.
        /// </summary>
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
