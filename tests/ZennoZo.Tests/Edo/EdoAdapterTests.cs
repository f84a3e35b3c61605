/*
 * Exercises the EDO adapters end to end: AstralEdoAdapter talks over HTTP to the StubServer's
 * "edo" endpoint, while FakeEdoAdapter keeps its docflows in memory. Titles are built and parsed
 * with FnsUpdFormat and signed as detached CMS by the CryptoProLocalSignatureProvider with the
 * StoreCertificate's thumbprint, so each test can check both the XML and the signature.
 * InitializeAsync starts a StubServer, and DisposeAsync disposes it together with the certificate.
 * xUnit creates a new instance for every test, so each test starts its own server. The incoming,
 * answer and rejection tests depend on the two docflow ids the server already holds.
 */
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml.Linq;
using ZennoZo.Adapters.Edo.Astral;
using ZennoZo.Adapters.Edo.Fake;
using ZennoZo.Adapters.Edo.Fns;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Edo;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Edo;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Tests.Signing;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.Edo;

/// <summary>
/// AstralEdoAdapter against the Astral.ЭДО stand-in (sample data: we are «ЗенноЗо Склад», two incoming
/// УПД of «Молочный завод»), titles in the ФНС УПД format signed with a test certificate through the
/// local signer; and the built-in fake operator's flow.
/// </summary>
public sealed class EdoAdapterTests : IAsyncLifetime
{
    /// <summary>
    /// Subscriber id sent as AbonentId in the options of every Astral adapter built here.
    /// </summary>
    const string Abonent = "3f1e9a64-5b2c-4d7e-9a10-2b6c8d4e1f01";
    /// <summary>
    /// Our participant id: the certificate connection test expects GetOrganizationAsync to return
    /// it, and the seller-title and fake-operator tests put it into their title contexts.
    /// </summary>
    const string Ours = "2AE-7701000001-770101001-000001";
    /// <summary>
    /// Two incoming docflows the server already holds; Answered serves the fetch and buyer-title
    /// tests, and ToReject is used only by the rejection test, so rejecting it cannot change what
    /// the other tests read.
    /// </summary>
    const string Answered = "9d6a3c10-7e4b-4f2a-8b1d-5c3e2f1a0b01", ToReject = "9d6a3c10-7e4b-4f2a-8b1d-5c3e2f1a0b02";
    /// <summary>
    /// Lower bound for listing incoming documents, shared by the Astral and fake listings.
    /// </summary>
    static readonly DateTimeOffset Since = new(2026, 11, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Test certificate; its thumbprint selects the signing key and is also passed to the adapter
    /// through EdoSettings.
    /// </summary>
    readonly StoreCertificate _cert = new();
    readonly FnsUpdFormat _format = new();
    /// <summary>
    /// Signs through CryptoAPI over the CurrentUser store; the options and the clock are supplied
    /// as delegates.
    /// </summary>
    readonly CryptoProLocalSignatureProvider _signer = new(
        () => new SigningOptions { Stores = ["CurrentUser"], Strategy = SigningStrategy.CryptoApi }, () => DateTimeOffset.UtcNow);
    /// <summary>
    /// Assigned in InitializeAsync before any test runs; null! only silences the nullable warning.
    /// </summary>
    StubServer _stub = null!;

    public async Task InitializeAsync() => _stub = await StubServer.StartAsync();

    public async Task DisposeAsync()
    {
        await _stub.DisposeAsync();
        _cert.Dispose();
    }

    /// <summary>
    /// Builds an adapter whose test base URL points at the server's "edo" endpoint, with authMode
    /// choosing token or certificate login (token by default). Its audit log discards everything,
    /// so no test here checks audit entries.
    /// </summary>
    AstralEdoAdapter Adapter(string authMode = "token") => new(
        () => new AstralEdoOptions { TestBaseUrl = _stub.For("edo").ToString(), ApiToken = "edo-stub-token", AbonentId = Abonent, AuthMode = authMode },
        () => new EdoSettings { Provider = EdoSettings.ProviderAstral, Environment = "test", CertificateThumbprint = _cert.Thumbprint },
        new HttpClient(), () => _signer, new Audit(), new SystemClock());

    /// <summary>
    /// Returns only the detached signature bytes; SendTitleAsync takes content and signature
    /// separately, and the signature must cover exactly the bytes that are sent.
    /// </summary>
    async Task<byte[]> SignAsync(byte[] content)
    {
        var signed = await _signer.SignCmsAsync(_cert.Thumbprint, content, detached: true);
        return signed.Signature!;
    }

    /// <summary>
    /// A new UpdPerson on each access with the same fields, used as the signer of every title.
    /// </summary>
    static UpdPerson Signer => new("Иванов", "Иван", null, "Кладовщик");

    [Fact]
    public async Task Connection_by_certificate_reads_the_organisation_and_finds_counterparties()
    {
        // Certificate mode logs in with the certificate instead of the API token.
        var adapter = Adapter("certificate");

        var test = await adapter.TestConnectionAsync();
        var counterparty = await adapter.FindCounterpartyAsync("5001000002");
        // An INN the server does not know.
        var unknown = await adapter.FindCounterpartyAsync("7799999999");

        Assert.True(test.Connected, test.Error?.Message);
        Assert.Equal(("ООО «ЗенноЗо Склад»", "7701000001"), (test.Details["organization"], test.Details["inn"]));
        Assert.Equal(Ours, (await adapter.GetOrganizationAsync()).Value!.ParticipantId);
        Assert.Equal(new EdoCounterparty("ООО «Молочный завод»", "5001000002", "500101001", "2AE-5001000002-500101001-000002", true, "Астрал"),
            counterparty.Value);
        // An unknown counterparty is a successful result with a null value, not an error.
        Assert.True(unknown.Succeeded);
        Assert.Null(unknown.Value);
    }

    [Fact]
    public async Task Incoming_upd_is_listed_fetched_with_its_signature_and_read_by_the_format()
    {
        var adapter = Adapter();

        // The listing may contain non-UPD documents; only IsUpd entries are compared below, and in
        // the server's order.
        var list = (await adapter.GetIncomingDocumentsAsync(Since)).Value!;
        var content = (await adapter.GetDocumentAsync(Answered)).Value!;
        var title = _format.ParseSellerTitle(content.Content).Value!;

        Assert.Equal([Answered, ToReject], list.Where(d => d.IsUpd).Select(d => d.DocflowId));
        Assert.Equal(EdoDocflowStatus.AwaitingAnswer, list[0].Status);
        // Checks the fetched signature against the fetched bytes; verifySignatureOnly skips
        // certificate-chain validation and checks only the signature itself.
        var cms = new SignedCms(new ContentInfo(content.Content), detached: true);
        cms.Decode(content.Signature!);
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(("МЗ-1024", new DateOnly(2026, 12, 1), "5001000002", "2AE-5001000002-500101001-000002"),
            (title.Document.Number, title.Document.Date, title.Document.Seller.Inn, title.Document.Seller.EdoId));
        // The seeded UPD has exactly one line, so Single fails on any other count.
        var line = Assert.Single(title.Document.Lines);
        Assert.Equal(("4600000000015", 120m, 960m), (line.Gtin, line.Quantity, line.VatAmount));
        Assert.Equal(("10.15.00", new DateOnly(2026, 12, 1)), (title.FileTime, title.FileDate));
    }

    [Fact]
    public async Task Buyer_title_is_drafted_by_the_operator_signed_sent_and_completes_the_docflow()
    {
        var adapter = Adapter();
        // A discrepancy without a note goes out as an empty text.
        var acceptance = new UpdAcceptance(UpdAcceptanceResult.AcceptedWithDiscrepancies, new DateOnly(2026, 12, 2),
            "Товары приняты с расхождениями", [new UpdAcceptedLine(1, "4600000000015", 120, 118, [], [])],
            [new UpdDiscrepancy(1, "4600000000015", UpdDiscrepancyKind.Shortage, 2, [], null)],
            new UpdDiscrepancyDocument("Акт о расхождении", "А-7", new DateOnly(2026, 12, 2)));

        // The request carries no XML (the empty array), so the operator drafts the buyer title
        // from the acceptance; the fake-operator test passes prebuilt XML in this place instead.
        var draft = await adapter.CreateBuyerTitleAsync(new EdoBuyerTitleRequest(Answered, acceptance, Signer, "answer.xml", []));
        Assert.True(draft.Succeeded, draft.Error?.Message);
        var xml = XDocument.Load(new MemoryStream(draft.Value!.Content)).Root!;
        // With AcceptedWithDiscrepancies the drafted title must carry КодИтога "2".
        Assert.Equal("2", xml.Descendants("КодСодОпер").Single().Attribute("КодИтога")!.Value);
        // The draft's Reference and FileName are handed back unchanged, and the signature covers
        // the drafted content byte for byte.
        var sent = await adapter.SendTitleAsync(new EdoSendTitleRequest(Answered, draft.Value.Reference, draft.Value.FileName,
            draft.Value.Content, await SignAsync(draft.Value.Content)));
        // The status read right after sending must already show Completed with AnswerSent; the
        // second read further down checks that it stays Completed.
        var status = await adapter.GetStatusAsync(Answered);

        Assert.Equal(EdoDocflowStatus.Answering, sent.Value!.Status);
        Assert.Equal((EdoDocflowStatus.Completed, true), (status.Value!.Status, status.Value.AnswerSent));
        Assert.Equal(EdoDocflowStatus.Completed, (await adapter.GetStatusAsync(Answered)).Value!.Status);
    }

    [Fact]
    public async Task Seller_title_goes_out_as_a_new_docflow_is_found_again_and_answered()
    {
        var adapter = Adapter();
        // One outgoing line: 2 × 80 = 160 without VAT, 10% of 160 gives 16 VAT and 176 in total,
        // with two marking codes for the quantity of 2.
        var document = new UpdDocument(UpdFunctions.InvoiceAndTransfer, "1042-3", new DateOnly(2026, 12, 10),
            new UpdParty("ООО «ЗенноЗо Склад»", "7701000001", "770101001", "г. Москва", Ours),
            new UpdParty("ООО «Магазин у дома»", "7702000003", "770201001"),
            [new UpdLine(1, "Молоко 3,2% 1 л", "4600000000015", 2, Price: 80, AmountWithoutVat: 160, VatRate: "10%", VatAmount: 16,
                AmountWithVat: 176, MarkingCodes: ["010460000000001521MLK001", "010460000000001521MLK002"])]);
        // The title is built locally, and its FileId plus ".xml" becomes the file name that
        // FindOutgoingAsync later searches by.
        var file = _format.BuildSellerTitle(document, new UpdTitleContext(Signer, "ZennoZo", DateTimeOffset.UtcNow, Guid.NewGuid(),
            Ours, "2BM-7702000003-770201001-000003"));
        var prepared = (await adapter.CreateSellerTitleAsync(new EdoSellerTitleRequest(document, file.FileId + ".xml", file.Xml))).Value!;

        // A null docflow id starts a new docflow, and the buyer's INN in the last argument
        // addresses it.
        var sent = await adapter.SendTitleAsync(new EdoSendTitleRequest(null, prepared.Reference, prepared.FileName,
            prepared.Content, await SignAsync(prepared.Content), "7702000003"));
        Assert.True(sent.Succeeded, sent.Error?.Message);
        // Looks the docflow up by buyer INN, document number, file name and a window starting one
        // hour back; it must resolve to the docflow id that sending returned.
        var found = await adapter.FindOutgoingAsync(new EdoOutgoingLookup("7702000003", "1042-3", prepared.FileName, DateTimeOffset.UtcNow.AddHours(-1)));
        var statuses = new List<EdoDocflowStatus>();
        // Reads the status three times, and the last read must be Completed, so the docflow has to
        // advance within three reads.
        for (var i = 0; i < 3; i++) statuses.Add((await adapter.GetStatusAsync(sent.Value!.DocflowId)).Value!.Status);

        Assert.Equal(EdoDocflowStatus.Sent, sent.Value!.Status);
        Assert.Equal(sent.Value.DocflowId, found.Value!.DocflowId);
        Assert.Equal(EdoDocflowStatus.Completed, statuses[^1]);
    }

    [Fact]
    public async Task Rejected_incoming_upd_reads_rejected_with_the_reason_and_cannot_be_rejected_twice()
    {
        var adapter = Adapter();

        var rejected = await adapter.RejectAsync(ToReject, "Количество не соответствует");
        var status = (await adapter.GetStatusAsync(ToReject)).Value!;
        // A second rejection of the same docflow.
        var again = await adapter.RejectAsync(ToReject, "ещё раз");

        Assert.Equal(EdoDocflowStatus.Rejected, rejected.Value!.Status);
        Assert.Equal((EdoDocflowStatus.Rejected, "Количество не соответствует", true), (status.Status, status.Message, status.AnswerSent));
        // The repeated rejection fails with ASTRAL_CONFLICT of kind Refused instead of succeeding
        // again.
        Assert.Equal(("ASTRAL_CONFLICT", RegulatoryErrorKind.Refused), (again.Error!.Code, again.Error.Kind));
    }

    [Fact]
    public async Task Fake_operator_takes_a_seeded_upd_and_its_answer_once()
    {
        // The fake operator is configured only by INN and participant id; no certificate or server
        // is involved.
        var settings = new EdoSettings { Provider = EdoSettings.ProviderFake, Inn = "7701000001", ParticipantId = Ours };
        var fake = new FakeEdoAdapter(_format, () => settings, new SystemClock());
        var document = new UpdDocument(UpdFunctions.InvoiceAndTransfer, "МЗ-2001", new DateOnly(2026, 12, 12),
            new UpdParty("ООО «Молочный завод»", "5001000002", "500101001"), new UpdParty("ООО «ЗенноЗо Склад»", "7701000001", "770101001"),
            [new UpdLine(1, "Молоко 3,2% 1 л", "4600000000015", 2, MarkingCodes: ["010460000000001521MLK001", "010460000000001521MLK002"])]);

        // Seeds an incoming UPD and returns the docflow id used by every later call.
        var id = fake.SeedIncoming(document, DateTimeOffset.UtcNow);
        // Exactly one document must be listed, so the new fake holds nothing but the seeded UPD.
        var listed = Assert.Single((await fake.GetIncomingDocumentsAsync(Since)).Value!);
        var content = (await fake.GetDocumentAsync(id)).Value!;
        // The fake serves a seller title that FnsUpdFormat can parse, marking codes included.
        var seller = _format.ParseSellerTitle(content.Content).Value!;
        var acceptance = new UpdAcceptance(UpdAcceptanceResult.Accepted, new DateOnly(2026, 12, 13), "Товары приняты без расхождений",
            [new UpdAcceptedLine(1, "4600000000015", 2, 2, seller.Document.Codes, [])], []);
        // The buyer title refers to the seller file by its id, date and time and by its signature
        // in base64.
        var answer = _format.BuildBuyerTitle(seller.Document,
            new UpdSellerFileRef(seller.FileId, seller.FileDate, seller.FileTime, Convert.ToBase64String(content.Signature!)),
            acceptance, new UpdTitleContext(Signer, "ZennoZo", DateTimeOffset.UtcNow, Guid.NewGuid(), Ours, seller.Document.Seller.EdoId!));
        var prepared = (await fake.CreateBuyerTitleAsync(new EdoBuyerTitleRequest(id, acceptance, Signer, answer.FileId + ".xml", answer.Xml))).Value!;
        var request = new EdoSendTitleRequest(id, prepared.Reference, prepared.FileName, prepared.Content, await SignAsync(prepared.Content));
        // The same request is sent twice: the first send completes the docflow and the second must
        // be refused.
        var sent = await fake.SendTitleAsync(request);
        var twice = await fake.SendTitleAsync(request);

        Assert.True(listed.IsUpd);
        Assert.Equal(document.Codes, seller.Document.Codes);
        // The stored answer's ИдФайлИнфПр must equal the seller file id, which ties the buyer
        // title to the seller title.
        Assert.Equal(seller.FileId, XDocument.Load(new MemoryStream(fake.Sent(id)!.Value.Content)).Descendants("ИдИнфПрод").Single().Attribute("ИдФайлИнфПр")!.Value);
        Assert.Equal(EdoDocflowStatus.Completed, sent.Value!.Status);
        Assert.Equal("EDO_ALREADY_ANSWERED", twice.Error!.Code);
    }

    /// <summary>
    /// Audit log that records nothing and always reports an empty list of recent events.
    /// </summary>
    sealed class Audit : IAuditLog
    {
        public Task WriteAsync(AuditEvent auditEvent, CancellationToken ct = default) => Task.CompletedTask;
        public Task<IReadOnlyList<AuditEvent>> RecentAsync(int limit, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AuditEvent>>([]);
    }
}
