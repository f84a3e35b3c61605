/*
 * Exercises AstralEtrnAdapter against the StubServer's "etrn" endpoint across all four waybill
 * titles. Each test builds title XML with FnsEtrnTitleBuilder, signs it as detached CMS with the
 * local signer and submits it, and the server answers with events that change statuses and deliver
 * the counterparts' titles. UntilAsync polls a read until a condition holds or 30 seconds pass.
 * Titles 2, 3 and 4 reference the previous title through FollowUp, which needs that title's XML
 * and signature, so each can be built only after the earlier title has been fetched.
 */
using System.Security.Cryptography.Pkcs;
using ZennoZo.Adapters.Etrn.Astral;
using ZennoZo.Adapters.Etrn.Fns;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Etrn;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Etrn;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Tests.Signing;
using ZennoZo.Tests.Stubs;

namespace ZennoZo.Tests.Etrn;

/// <summary>
/// AstralEtrnAdapter against the Astral platform stand-in (sample data: we are «ЗенноЗо Склад»,
/// consignee of docflow …a01 with T1 and T2 received, carrier of docflow …a02 with T1 received;
/// «Быстрая доставка» and «Магазин у дома» answer their titles). Titles are built by
/// FnsEtrnTitleBuilder and signed with a test certificate through the local signer.
/// </summary>
public sealed class EtrnAdapterTests : IAsyncLifetime
{
    /// <summary>
    /// Participant ids of the four parties; the prefix is the operator code that
    /// FindCounterpartyAsync reports as Operator, for example "2AE" for Trucks.
    /// </summary>
    const string Ours = "2BM-7701000001-770101001-201912190532201100001";
    const string Dairy = "2BM-5001000002-500101001-201912190532201100002";
    const string Trucks = "2AE-7812345678-781201001-201912190532201100003";
    const string Shop = "2BM-7702000003-770201001-201912190532201100004";
    /// <summary>
    /// Two docflows the server already holds: in AsConsignee we receive the cargo, and in AsCarrier
    /// we carry it.
    /// </summary>
    const string AsConsignee = "6b1f0c2e-3a4d-4e5f-8a9b-0c1d2e3f4a01", AsCarrier = "6b1f0c2e-3a4d-4e5f-8a9b-0c1d2e3f4a02";

    /// <summary>
    /// Test certificate whose thumbprint selects the signing key.
    /// </summary>
    readonly StoreCertificate _cert = new();
    readonly FnsEtrnTitleBuilder _builder = new();
    readonly CryptoProLocalSignatureProvider _signer = new(
        () => new SigningOptions { Stores = ["CurrentUser"], Strategy = SigningStrategy.CryptoApi }, () => DateTimeOffset.UtcNow);
    /// <summary>
    /// Profile data every built title draws on: a contact phone, a package kind code, and a default
    /// vehicle of 1.5 t capacity and 9 m³ volume.
    /// </summary>
    readonly EtrnTitleProfile _profile = new()
    {
        ContactPhone = "+74950000000", PackageKindCode = "BX",
        DefaultVehicle = new EtrnVehicleProfile { CapacityTonnes = 1.5m, VolumeM3 = 9m, Brand = "ГАЗ" },
    };
    /// <summary>
    /// Signer block with our INN, placed in every title built here.
    /// </summary>
    static readonly EtrnSignerInfo Signer = new("Иванов Иван Иванович", "Кладовщик", "7701000001");
    /// <summary>
    /// Assigned in InitializeAsync; null! only silences the nullable warning.
    /// </summary>
    StubServer _stub = null!;

    public async Task InitializeAsync() => _stub = await StubServer.StartAsync();

    public async Task DisposeAsync()
    {
        await _stub.DisposeAsync();
        _cert.Dispose();
    }

    /// <summary>
    /// Environment "test" goes with TestBaseUrl, which points at the server's "etrn" endpoint; the
    /// audit log discards everything.
    /// </summary>
    AstralEtrnAdapter Adapter() => new(
        () => new AstralOptions { TestBaseUrl = _stub.For("etrn").ToString(), ProductionBaseUrl = "", ApiKey = "etrn-stub-key", ResponseWaitSeconds = 10 },
        () => new EtrnSettings { Provider = EtrnSettings.ProviderAstral, Environment = "test", ParticipantId = Ours, Inn = "7701000001", OrganizationName = "ООО «ЗенноЗо Склад»" },
        new HttpClient(), new Audit(), new SystemClock());

    /// <summary>
    /// Builds a draft with one cargo line of 120 units, 130 kg gross in 10 packages. The parameters
    /// come in the order shipper, carrier, consignee, while the constructor takes shipper,
    /// consignee, carrier, so the arguments are reordered here.
    /// </summary>
    static EtrnDraft Draft(EtrnParty shipper, EtrnParty carrier, EtrnParty consignee) => new(
        Guid.NewGuid(), "1042", 1, "ТН-1042-1", new DateOnly(2026, 12, 14), shipper, consignee, carrier,
        new EtrnVehicle("truck-1", "А123ВС77", "ГАЗель"), new EtrnDriver("Петров Пётр Петрович", "77 11 123456", "+79990000000"),
        "г. Москва, ул. Складская, д. 5", "г. Москва, ул. Торговая, д. 1", DateTimeOffset.UtcNow,
        [new EtrnCargoLine(1, "Молоко 3,2% 1 л", "4600000000015", "шт", 120, 120, GrossWeightKg: 130, PackageCount: 10)], [], "facts");

    static EtrnParty Us => new("ООО «ЗенноЗо Склад»", "7701000001", "770101001", "г. Москва, ул. Складская, д. 5", Ours);
    static EtrnParty DairyParty => new("ООО «Молочный завод»", "5001000002", "500101001", null, Dairy);
    static EtrnParty TrucksParty => new("ООО «Быстрая доставка»", "7812345678", "781201001", null, Trucks);
    static EtrnParty ShopParty => new("ООО «Магазин у дома»", "7702000003", "770201001", null, Shop);

    /// <summary>
    /// Detached signature over exactly the bytes that will be submitted.
    /// </summary>
    async Task<byte[]> SignAsync(byte[] content) => (await _signer.SignCmsAsync(_cert.Thumbprint, content, detached: true)).Signature!;

    /// <summary>
    /// Context for titles 2 to 4: the previous title's XML and signature become an
    /// EtrnTitleReference, and uid is the waybill uid the new title carries.
    /// </summary>
    EtrnFollowUpContext FollowUp(string? uid, EtrnTitleFileContent previous) =>
        new(Signer, _profile, Guid.NewGuid(), DateTimeOffset.UtcNow, uid, EtrnTitleReference.From(previous.Xml, previous.Signature));

    /// <summary>Reads until <paramref name="done"/> holds; each read pumps the platform's events.</summary>
    static async Task<T> UntilAsync<T>(Func<Task<RegulatoryResult<T>>> read, Func<T?, bool> done)
    {
        // There is no delay between reads, and the deadline check runs only after a read misses,
        // so at least one read always happens.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var result = await read();
            // A failed read ends the test at once instead of being retried.
            Assert.True(result.Succeeded, result.Error?.Message);
            // done receives a value that may be null, so every condition passed in checks for null
            // itself.
            if (done(result.Value)) return result.Value!;
            Assert.True(DateTime.UtcNow < deadline, "the platform's events did not come");
        }
    }

    [Fact]
    public async Task Connection_test_organisation_counterparty_found_and_an_unseen_file_not_read_as_absent()
    {
        var adapter = Adapter();

        var test = await adapter.TestConnectionAsync();
        // A file the platform's events never mention: it cannot tell, which is not "absent".
        var lookup = await adapter.LookupSubmissionAsync(new EtrnSubmissionLookup(Guid.NewGuid(), null, EtrnTitleKind.T2, "ON_TRNACLPPRIN_never_sent", "", null));
        var organisation = (await adapter.GetOrganizationAsync()).Value!;
        var carrier = (await adapter.FindCounterpartyAsync("7812345678")).Value;

        Assert.True(test.Connected, test.Error?.Message);
        // The organisation must show our participant id and be registered.
        Assert.Equal((Ours, true), (organisation.ParticipantId, organisation.Registered));
        Assert.Equal((Trucks, "2AE"), (carrier!.ParticipantId, carrier.Operator));
        // The never-sent file gives Unknown, not a negative answer.
        Assert.Equal(EtrnLookupOutcome.Unknown, lookup.Value!.Outcome);
    }

    [Fact]
    public async Task Title1_built_uploaded_and_sent_is_followed_to_acceptance()
    {
        var adapter = Adapter();
        var draft = Draft(Us, TrucksParty, ShopParty);
        // Title 1 is built from scratch with us as shipper; it needs no previous title.
        var file = _builder.BuildTitle1(draft, new EtrnTitle1Context(Signer, _profile, Guid.NewGuid(), DateTimeOffset.UtcNow));

        // The create request carries the file, the consignee and carrier ids, and a signature over
        // the same XML bytes.
        var created = await adapter.CreateTransportDocumentAsync(new EtrnCreateRequest(Guid.NewGuid(), draft.Number, draft.Date,
            file.FileName, file.Xml, Shop, Trucks, await SignAsync(file.Xml)));
        Assert.True(created.Succeeded, created.Error?.Message);
        // Waits until title 1 reads Accepted, because creation itself reports only Sent.
        var status = await UntilAsync(() => adapter.GetStatusAsync(created.Value!.ProviderDocumentId),
            s => s!.Title(EtrnTitleKind.T1)?.Status == EtrnRemoteTitleStatus.Accepted);
        // A lookup by the file name must now find the docflow created above.
        var lookup = await adapter.LookupSubmissionAsync(new EtrnSubmissionLookup(Guid.NewGuid(), null, EtrnTitleKind.T1, file.FileName, "", null));

        Assert.Equal(EtrnRemoteTitleStatus.Sent, created.Value!.Status);
        // The document as a whole stays InProgress after title 1 is accepted.
        Assert.Equal(EtrnRemoteDocumentStatus.InProgress, status.Status);
        Assert.NotNull(status.WaybillUid);
        Assert.Equal((EtrnLookupOutcome.Found, created.Value.ProviderDocumentId), (lookup.Value!.Outcome, lookup.Value.ProviderDocumentId));
    }

    [Fact]
    public async Task Title1_with_a_signature_of_other_content_is_reported_rejected()
    {
        var adapter = Adapter();
        var draft = Draft(Us, TrucksParty, ShopParty);
        var file = _builder.BuildTitle1(draft, new EtrnTitle1Context(Signer, _profile, Guid.NewGuid(), DateTimeOffset.UtcNow));

        // The signature covers the bytes [1, 2, 3] and not the XML, so the mismatch surfaces
        // through the status read that follows.
        var created = await adapter.CreateTransportDocumentAsync(new EtrnCreateRequest(Guid.NewGuid(), draft.Number, draft.Date,
            file.FileName, file.Xml, Shop, Trucks, await SignAsync([1, 2, 3])));
        // Waits for any outcome of title 1, not for a particular one.
        var status = await UntilAsync(() => adapter.GetStatusAsync(created.Value!.ProviderDocumentId),
            s => s!.Title(EtrnTitleKind.T1) is not null);

        Assert.Equal(EtrnRemoteDocumentStatus.Rejected, status.Status);
        // The rejection reason appears as the title's provider status.
        Assert.Equal((EtrnRemoteTitleStatus.Rejected, "ASTRAL_SIGNATURE_INVALID"),
            (status.Title(EtrnTitleKind.T1)!.Status, status.Title(EtrnTitleKind.T1)!.ProviderStatus));
    }

    [Fact]
    public async Task Incoming_title1_is_listed_and_fetched_then_answered_with_titles_2_and_4_as_carrier()
    {
        var adapter = Adapter();
        var draft = Draft(DairyParty, Us, ShopParty);

        // Lists from one hour back; exactly the two docflows the server already holds are
        // expected.
        var incoming = (await adapter.GetIncomingAsync(DateTimeOffset.UtcNow.AddHours(-1))).Value!;
        var title1 = (await adapter.GetTitleFileAsync(AsCarrier, EtrnTitleKind.T1)).Value!;
        // Sorted before comparing, so the listing's own order does not matter.
        Assert.Equal([AsConsignee, AsCarrier], incoming.Select(d => d.ProviderDocumentId).Order());
        // The waybill uid read from the listing is reused in both follow-up titles.
        var uid = incoming.Single(d => d.ProviderDocumentId == AsCarrier).Status.WaybillUid;
        Assert.Equal("20261201-7E4B0B019D6A3C10", uid);
        Assert.StartsWith("ON_TRNACLGROT_", title1.FileName);
        // Checks the received title's detached signature against its XML, skipping
        // certificate-chain validation.
        var cms = new SignedCms(new ContentInfo(title1.Xml), detached: true);
        cms.Decode(title1.Signature);
        cms.CheckSignature(verifySignatureOnly: true);

        // Title 2 answers the received title 1, so it references title1's XML and signature.
        var title2 = _builder.BuildTitle2(draft, FollowUp(uid, title1));
        var sent2 = await adapter.SubmitTitleAsync(new EtrnSignedTitle(Guid.NewGuid(), AsCarrier, EtrnTitleKind.T2,
            title2.FileName, title2.Xml, await SignAsync(title2.Xml)));
        Assert.True(sent2.Succeeded, sent2.Error?.Message);
        // The consignee of the stand-in answers with title 3; title 4 refers to it.
        var title3 = await UntilAsync(() => adapter.GetTitleFileAsync(AsCarrier, EtrnTitleKind.T3), t => t is not null);
        // Title 4 references the fetched title 3, not title 2.
        var title4 = _builder.BuildTitle4(draft, FollowUp(uid, title3));
        var sent4 = await adapter.SubmitTitleAsync(new EtrnSignedTitle(Guid.NewGuid(), AsCarrier, EtrnTitleKind.T4,
            title4.FileName, title4.Xml, await SignAsync(title4.Xml)));
        Assert.True(sent4.Succeeded, sent4.Error?.Message);
        // Waits until the whole document reads Completed, and then every title must read Accepted.
        var done = await UntilAsync(() => adapter.GetStatusAsync(AsCarrier), s => s!.Status == EtrnRemoteDocumentStatus.Completed);

        Assert.All([EtrnTitleKind.T1, EtrnTitleKind.T2, EtrnTitleKind.T3, EtrnTitleKind.T4],
            k => Assert.Equal(EtrnRemoteTitleStatus.Accepted, done.Title(k)?.Status));
    }

    [Fact]
    public async Task Title2_received_as_consignee_is_answered_with_title3()
    {
        var adapter = Adapter();
        // Fetches the received title 2 so that title 3 can reference it.
        var title2 = (await adapter.GetTitleFileAsync(AsConsignee, EtrnTitleKind.T2)).Value!;
        // Receipt facts agree with the draft's cargo line: 10 packages, 130 kg and no damage.
        var received = new EtrnReceivedCargo(DateTimeOffset.UtcNow.AddHours(-2), DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(-2),
            "г. Москва, ул. Складская, д. 5", 10, 130, null, null, "Без повреждений",
            [new EtrnReceivedLine("Молоко 3,2% 1 л", 10, 130, null, null, "Без повреждений", ["GTIN 4600000000015"])]);
        // Here the waybill uid is passed in directly instead of being read from a listing.
        var title3 = _builder.BuildTitle3(Draft(DairyParty, TrucksParty, Us), FollowUp("20261201-4F2A8B1D5C3E2F1A", title2), received);

        var sent = await adapter.SubmitTitleAsync(new EtrnSignedTitle(Guid.NewGuid(), AsConsignee, EtrnTitleKind.T3,
            title3.FileName, title3.Xml, await SignAsync(title3.Xml)));
        // Waits on the provider's status text, and then the title 3 status is checked.
        var status = await UntilAsync(() => adapter.GetStatusAsync(AsConsignee),
            s => s!.ProviderStatus == "ПринятГрузополучателем");

        Assert.Equal(EtrnRemoteTitleStatus.Sent, sent.Value!.Status);
        Assert.Equal(EtrnRemoteTitleStatus.Accepted, status.Title(EtrnTitleKind.T3)?.Status);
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
