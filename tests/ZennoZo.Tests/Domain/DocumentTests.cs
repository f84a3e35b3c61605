/*
 * Three tests over domain documents. ScanCodeParser reads raw scanner strings, EtrnDraftFactory
 * groups shipment lines into drafts under a policy, and an EtrnDocument is walked through
 * submission, a cancel request and a counterparty title. The ЭТрН tests build ShipmentFacts by
 * hand with Line and stamp every event with DomainRig.T.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Tests.Domain;

/// <summary>Scan codes as the terminal sends them, ЭТрН drafts from dispatch facts, and a waybill's pending cancellation.</summary>
public sealed class DocumentTests
{
    static readonly DateTimeOffset T = DomainRig.T;

    /// <summary>
    /// Cases in order: a prefixed code with GS separators and punctuation in its serial; a code
    /// with no GS before 91, whose serial stops after 123456; 96385074, whose last digit is a valid
    /// GS1 check digit, so it is padded to fourteen digits; the same digits with a wrong last
    /// digit; and an empty serial closed by GS.
    /// </summary>
    [Theory]
    [InlineData("]d20104006381333931" + "21AB-c!01\u001D" + "91EE06\u001D92signature", CodeKind.MarkingCode, "04006381333931", "AB-c!01")]
    [InlineData("0104006381333931" + "2112345691EE06", CodeKind.MarkingCode, "04006381333931", "123456")]
    [InlineData("96385074", CodeKind.Gtin, "00000096385074", null)]
    [InlineData("96385075", CodeKind.Invalid, null, null)]
    [InlineData("0104006381333931" + "21\u001D", CodeKind.Invalid, null, null)]
    public void Scans_parse_into_marking_codes_and_gtins_or_are_refused(string raw, CodeKind kind, string? gtin, string? serial)
    {
        var code = ScanCodeParser.Parse(raw);

        Assert.Equal((kind, gtin, serial), (code.Kind, code.Gtin, code.Serial));
        // IdentityKey is rebuilt from the parsed parts as 01+GTIN+21+serial, so any prefix and
        // trailing elements drop out; for other kinds it is null.
        Assert.Equal(kind == CodeKind.MarkingCode ? "01" + gtin + "21" + serial : null, code.IdentityKey);
    }

    /// <summary>
    /// Lines differ only in number, shipped amount and source order.
    /// </summary>
    static ShippedLine Line(int no, string order, decimal shipped) =>
        new(no, Guid.NewGuid(), "Товар " + no, "04006381333931", "шт", LineTracking.Quantity, "ref-" + no, 5, shipped, [], [],
            SourceOrderId: order, SourceOrderNumber: "З-" + order);

    [Fact]
    public void Etrn_drafts_split_by_consignor_and_consignee()
    {
        var warehouse = DomainRig.Party("Склад", "7700000001");
        var agent = DomainRig.Party("Комитент", "7700000002");
        var shop = DomainRig.Party("Магазин", "7701000001");
        var cafe = DomainRig.Party("Кафе", "7701000002");
        var facts = new ShipmentFacts(Guid.NewGuid(), "ОТГ-5", [], warehouse,
            new RouteInfo(new Vehicle("V1", "А123ВС77"), DateOnly.FromDateTime(T.UtcDateTime)), T, "диспетчер",
            [
                new StopFacts(1, shop, [], [Line(1, "O1", 5), Line(2, "O2", 3)]),
                new StopFacts(2, cafe, [], [Line(3, "O1", 2), Line(4, "O1", 0)]),
                new StopFacts(3, shop, [], [Line(5, "O1", 1)]),
            ]);
        var policy = new EtrnGroupingPolicy(MergeStopsOfSameConsignee: true,
            ConsignorBySourceOrder: new Dictionary<string, Party> { ["O2"] = agent });

        var drafts = EtrnDraftFactory.FromFacts(facts, policy: policy);

        Assert.Equal(new[]
            {
                ("ОТГ-5/1+3", "Склад", "Магазин", "1,5"),
                ("ОТГ-5/1-2", "Комитент", "Магазин", "2"),
                ("ОТГ-5/2", "Склад", "Кафе", "3"),
            },
            drafts.Select(d => (d.Number, d.Shipper.Name, d.Consignee.Name, string.Join(",", d.Cargo.Select(c => c.LineNo)))));
        // No carrier appears in these facts, so the first draft lists перевозчик as missing for
        // title 1.
        Assert.Contains("перевозчик", drafts[0].MissingForTitle1());
        // A stop whose only line shipped zero cannot form a draft, and ForStop refuses it with
        // etrn.stop_empty.
        Assert.Equal("etrn.stop_empty", Assert.Throws<DomainException>(() =>
            TransportDocumentGrouping.ForStop(facts with { Stops = [new StopFacts(4, cafe, [], [Line(6, "O1", 0)])] }, 4)).Code);
    }

    [Fact]
    public void A_carrier_title_that_arrives_while_our_cancellation_waits_leaves_the_answer_to_the_operator()
    {
        var facts = new ShipmentFacts(Guid.NewGuid(), "ОТГ-6", [], DomainRig.Party("Склад", "7700000001"),
            new RouteInfo(new Vehicle("V1", "А123ВС77"), DateOnly.FromDateTime(T.UtcDateTime)), T, "диспетчер",
            [new StopFacts(1, DomainRig.Party("Магазин", "7701000001"), [], [Line(1, "O1", 5)])]);
        // The shipper's T1 goes through prepare, submit request, signing, provider id, submission
        // and success in that order before a cancel can be asked.
        var doc = EtrnDocument.Create(Guid.NewGuid(), EtrnDraftFactory.FromFacts(facts)[0], [EtrnRole.Shipper], "astral", "диспетчер", T);
        doc.PrepareTitle(EtrnTitleKind.T1, "t1.xml", [1], "диспетчер", T);
        doc.RequestSubmit(EtrnTitleKind.T1, "astral", "диспетчер", T);
        doc.Signed(EtrnTitleKind.T1, [2], "AB", T);
        doc.AssignProviderDocument("doc-1", T);
        doc.Submitted(EtrnTitleKind.T1, null, T, T);
        doc.Succeeded(EtrnTitleKind.T1, "accepted", T);
        // Once T1 was accepted, RequestCancel succeeds and moves the stage to CancelRequested.
        Assert.True(doc.RequestCancel("ошибка в адресе", "диспетчер", T));

        // A carrier title arriving now does not settle the pending cancel; the stage stays
        // CancelRequested.
        doc.CounterpartyTitleSigned(EtrnTitleKind.T2, null, "signed", T);
        Assert.Equal(EtrnDocumentStage.CancelRequested, doc.Stage);
        // Only the refusal, entered with its reason, moves the document on to AcceptedByCarrier.
        doc.CancelRefused(T, "перевозчик принял груз");
        Assert.Equal(EtrnDocumentStage.AcceptedByCarrier, doc.Stage);
    }
}
