/*
 * Converts four Mercury request records to application XML and back. Each Build passes its fields
 * to Root, which adds the namespace prefixes, local transaction ID and initiator, then serialises
 * through Save. Each Read* checks the root through Expect and reads back the elements the matching
 * Build wrote. Optional, Ref and Waybill leave out elements for missing values, so such a field
 * comes back as null, zero or an empty string. KindOf lets a caller pick the right Read* for
 * stored bytes.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Данные заявки ВетИС.API (Меркурий.ХС, applications v2) для четырёх видов заявлений:
/// гашение входящего эВСД, оформление исходящего, аннулирование эВСД и инвентаризация
/// (resolveDiscrepancy). Build даёт байты, которые замораживаются и уходят как есть;
/// Read* восстанавливают из них исходную заявку, KindOf — вид заявки по корневому элементу.
/// </summary>
public static class VetIsApplicationXml
{
    /// <summary>
    /// Build and Read* must use the same namespaces, because Expect and every element lookup
    /// compare full namespaced names.
    /// </summary>
    private static readonly XNamespace Merc = "http://api.vetrf.ru/schema/cdm/mercury/g2b/applications/v2";
    private static readonly XNamespace Vd = "http://api.vetrf.ru/schema/cdm/mercury/vet-document/v2";
    private static readonly XNamespace Dt = "http://api.vetrf.ru/schema/cdm/dictionary/v2";
    private static readonly XNamespace Bs = "http://api.vetrf.ru/schema/cdm/base";

    /// <summary>
    /// Root element names shared by Build, KindOf and Expect; they tie stored bytes to the reader
    /// that can parse them.
    /// </summary>
    private const string Incoming = "processIncomingConsignmentRequest";
    private const string Outgoing = "prepareOutgoingConsignmentRequest";
    private const string Withdraw = "withdrawVetDocumentRequest";
    private const string Inventory = "resolveDiscrepancyRequest";

    // ------------------------------------------------------------------ build

    /// <summary>Гашение входящего эВСД (processIncomingConsignmentRequest).</summary>
    public static byte[] Build(MercuryIncomingRequest r) => Save(Root(Incoming, r.LocalTransactionId, r.Initiator,
        new XElement(Merc + "delivery",
            new XElement(Vd + "deliveryDate", Stamp(r.DeliveryDate)),
            Party("consignor", r.Consignor),
            Party("consignee", r.Consignee),
            new XElement(Vd + "consignment",
                Ref(Vd + "product", r.ProductGuid),
                Ref(Vd + "subProduct", r.SubProductGuid),
                new XElement(Vd + "volume", Number(r.Volume)),
                Unit(r.Unit, r.UnitGuid)),
            new XElement(Vd + "accompanyingForms",
                Waybill(r.WaybillNumber, r.WaybillDate),
                new XElement(Vd + "vetCertificate", new XElement(Bs + "uuid", r.VetDocumentUuid)))),
        new XElement(Merc + "deliveryFacts",
            new XElement(Vd + "vetCertificatePresence", "ELECTRONIC"),
            new XElement(Vd + "docInspection", Login(Vd + "responsible", r.Initiator), new XElement(Vd + "result", "CORRESPONDS")),
            new XElement(Vd + "vetInspection", Login(Vd + "responsible", r.Initiator), new XElement(Vd + "result", "CORRESPONDS")),
            new XElement(Vd + "decision", r.Partial ? "PARTIALLY" : "ACCEPT_ALL"))));

    /// <summary>Оформление исходящего эВСД (prepareOutgoingConsignmentRequest), по одной партии на запись журнала.</summary>
    public static byte[] Build(MercuryOutgoingRequest r) => Save(Root(Outgoing, r.LocalTransactionId, r.Initiator,
        new XElement(Merc + "delivery",
            new XElement(Vd + "deliveryDate", Stamp(r.DeliveryDate)),
            Party("consignor", r.Consignor),
            Party("consignee", r.Consignee),
            r.Consignments.Select(c => new XElement(Vd + "consignment", new XAttribute("id", c.Id),
                new XElement(Vd + "volume", Number(c.Volume)),
                Unit(c.Unit, c.UnitGuid),
                new XElement(Vd + "sourceStockEntry",
                    new XElement(Bs + "uuid", c.SourceUuid),
                    new XElement(Bs + "guid", c.SourceGuid)))),
            new XElement(Vd + "transportInfo",
                new XElement(Vd + "transportType", "1"),
                new XElement(Vd + "transportNumber",
                    Optional(Vd + "vehicleNumber", r.VehicleNumber),
                    Optional(Vd + "trailerNumber", r.TrailerNumber))),
            new XElement(Vd + "transactionType", r.TransactionType.ToString()),
            new XElement(Vd + "accompanyingForms",
                Waybill(r.WaybillNumber, r.WaybillDate),
                r.Consignments.Select(c => new XElement(Vd + "vetCertificate", new XAttribute("for", c.Id),
                    new XElement(Vd + "authentication",
                        Ref(Vd + "purpose", r.PurposeGuid),
                        Optional(Vd + "cargoExpertized", r.CargoExpertized))))))));

    /// <summary>Аннулирование эВСД (withdrawVetDocumentRequest).</summary>
    public static byte[] Build(MercuryWithdrawRequest r) => Save(Root(Withdraw, r.LocalTransactionId, r.Initiator,
        new XElement(Merc + "vetDocumentId", r.VetDocumentUuid),
        new XElement(Merc + "withdrawReason", r.Reason),
        new XElement(Merc + "withdrawDate", Stamp(r.WithdrawDate)),
        Login(Merc + "specifiedPerson", r.Initiator)));

    /// <summary>Инвентаризация: новые остатки записей журнала (resolveDiscrepancyRequest).</summary>
    public static byte[] Build(MercuryInventoryRequest r) => Save(Root(Inventory, r.LocalTransactionId, r.Initiator,
        Ref(Merc + "enterprise", r.EnterpriseGuid),
        new XElement(Merc + "inventoryDate", Stamp(r.InventoryDate)),
        Login(Merc + "responsible", r.Initiator),
        new XElement(Merc + "stockDiscrepancy", new XAttribute("id", "d1"),
            new XElement(Vd + "resultingList",
                r.Entries.Select(e => new XElement(Vd + "stockEntry",
                    new XElement(Bs + "uuid", e.Uuid),
                    new XElement(Bs + "guid", e.Guid),
                    new XElement(Vd + "batch", new XElement(Vd + "volume", Number(e.NewVolume))))))),
        new XElement(Merc + "discrepancyReport", new XAttribute("for", "d1"),
            new XElement(Vd + "issueDate", Day(DateOnly.FromDateTime(r.InventoryDate.Date))),
            r.Reason is null ? null : new XElement(Vd + "reason", new XElement(Vd + "name", r.Reason)),
            Optional(Vd + "description", r.Description))));

    // ------------------------------------------------------------------ read

    /// <summary>Вид заявки по корневому элементу; null — пусто, не XML или не заявка Меркурия.</summary>
    public static MercuryApplicationKind? KindOf(byte[]? data)
    {
        // Null or empty bytes are not an application, and no parse is attempted.
        if (data is null || data.Length == 0) return null;
        try
        {
            // Matches only the local name, so a known root name in another namespace still gets a
            // kind, while Read* also requires the Merc namespace through Expect and throws
            // FormatException.
            return Load(data).Name.LocalName switch
            {
                Incoming => MercuryApplicationKind.ProcessIncomingConsignment,
                Outgoing => MercuryApplicationKind.PrepareOutgoingConsignment,
                Withdraw => MercuryApplicationKind.WithdrawVetDocument,
                Inventory => MercuryApplicationKind.ResolveDiscrepancy,
                _ => null,
            };
        }
        catch (XmlException)
        {
            // Malformed XML, including a document without a root element, means no kind.
            return null;
        }
    }

    /// <summary>
    /// The local transaction ID and delivery date are required, and a missing one throws; a missing
    /// volume reads as 0. Only the decision is read from the delivery facts: PARTIALLY gives
    /// Partial true, anything else false, and the initiator comes from the root.
    /// </summary>
    public static MercuryIncomingRequest ReadIncoming(byte[] data)
    {
        var root = Expect(data, Incoming);
        var delivery = root.Element(Merc + "delivery")!;
        var consignment = delivery.Element(Vd + "consignment")!;
        var unit = consignment.Element(Vd + "unit");
        // Accompanying forms and waybill may be absent; Text then returns null through the null
        // parent.
        var forms = delivery.Element(Vd + "accompanyingForms");
        var waybill = forms?.Element(Vd + "waybill");
        return new MercuryIncomingRequest(
            Text(root, Merc + "localTransactionId")!,
            InitiatorOf(root),
            forms?.Element(Vd + "vetCertificate")?.Element(Bs + "uuid")?.Value!,
            ParseDateTime(Text(delivery, Vd + "deliveryDate"))!.Value,
            ReadParty(delivery.Element(Vd + "consignor")),
            ReadParty(delivery.Element(Vd + "consignee")),
            GuidOf(consignment.Element(Vd + "product"))!,
            GuidOf(consignment.Element(Vd + "subProduct"))!,
            ParseDecimal(Text(consignment, Vd + "volume")),
            Text(unit, Dt + "name")!,
            GuidOf(unit)!,
            Text(waybill, Vd + "issueNumber")!,
            ParseDate(Text(waybill, Vd + "issueDate")),
            Text(root.Element(Merc + "deliveryFacts"), Vd + "decision") == "PARTIALLY");
    }

    /// <summary>
    /// Each consignment keeps its id attribute, which Build also writes as the "for" attribute of
    /// the matching vet certificate. Purpose and cargoExpertized come from the first certificate
    /// only, since Build writes the same values into every one.
    /// </summary>
    public static MercuryOutgoingRequest ReadOutgoing(byte[] data)
    {
        var root = Expect(data, Outgoing);
        var delivery = root.Element(Merc + "delivery")!;
        // Vehicle and trailer numbers are optional and come back null when Build left them out.
        var transport = delivery.Element(Vd + "transportInfo")?.Element(Vd + "transportNumber");
        var forms = delivery.Element(Vd + "accompanyingForms");
        var waybill = forms?.Element(Vd + "waybill");
        var authentication = forms?.Element(Vd + "vetCertificate")?.Element(Vd + "authentication");
        // The transaction type is parsed by enum member name, the same text Build writes with
        // ToString, so renaming a member breaks reading stored bytes.
        return new MercuryOutgoingRequest(
            Text(root, Merc + "localTransactionId")!,
            InitiatorOf(root),
            ParseDateTime(Text(delivery, Vd + "deliveryDate"))!.Value,
            ReadParty(delivery.Element(Vd + "consignor")),
            ReadParty(delivery.Element(Vd + "consignee")),
            delivery.Elements(Vd + "consignment").Select(c =>
            {
                var source = c.Element(Vd + "sourceStockEntry");
                var unit = c.Element(Vd + "unit");
                // A consignment without an id attribute reads with an empty id.
                return new MercuryOutgoingConsignment((string?)c.Attribute("id") ?? "",
                    Text(source, Bs + "guid")!, Text(source, Bs + "uuid")!,
                    ParseDecimal(Text(c, Vd + "volume")), Text(unit, Dt + "name")!, GuidOf(unit)!);
            }).ToList(),
            Enum.Parse<MercuryTransactionType>(Text(delivery, Vd + "transactionType")!),
            Text(transport, Vd + "vehicleNumber"),
            Text(transport, Vd + "trailerNumber"),
            Text(waybill, Vd + "issueNumber"),
            ParseDate(Text(waybill, Vd + "issueDate")),
            GuidOf(authentication?.Element(Vd + "purpose")),
            Text(authentication, Vd + "cargoExpertized"));
    }

    /// <summary>
    /// Reads back the four values Build places directly under the root; a missing withdrawal date
    /// throws.
    /// </summary>
    public static MercuryWithdrawRequest ReadWithdraw(byte[] data)
    {
        var root = Expect(data, Withdraw);
        return new MercuryWithdrawRequest(
            Text(root, Merc + "localTransactionId")!,
            InitiatorOf(root),
            Text(root, Merc + "vetDocumentId")!,
            Text(root, Merc + "withdrawReason")!,
            ParseDateTime(Text(root, Merc + "withdrawDate"))!.Value);
    }

    /// <summary>
    /// Collects entries from every stockDiscrepancy's resultingList, taking each new volume from
    /// its batch, where a missing volume reads as 0. The report's issueDate is not read, because
    /// Build derives it from inventoryDate.
    /// </summary>
    public static MercuryInventoryRequest ReadInventory(byte[] data)
    {
        var root = Expect(data, Inventory);
        // The report may be absent; reason and description then come back null, as they do when
        // Build left them out.
        var report = root.Element(Merc + "discrepancyReport");
        return new MercuryInventoryRequest(
            Text(root, Merc + "localTransactionId")!,
            InitiatorOf(root),
            GuidOf(root.Element(Merc + "enterprise"))!,
            ParseDateTime(Text(root, Merc + "inventoryDate"))!.Value,
            root.Elements(Merc + "stockDiscrepancy").Elements(Vd + "resultingList").Elements(Vd + "stockEntry")
                .Select(e => new MercuryInventoryEntry(Text(e, Bs + "guid")!, Text(e, Bs + "uuid")!,
                    ParseDecimal(Text(e.Element(Vd + "batch"), Vd + "volume"))))
                .ToList(),
            Text(report?.Element(Vd + "reason"), Vd + "name"),
            Text(report, Vd + "description"));
    }

    // ------------------------------------------------------------------ parts

    private static XElement Root(string name, string localTransactionId, string initiator, params object?[] content) =>
        new(Merc + name,
            new XAttribute(XNamespace.Xmlns + "merc", Merc),
            new XAttribute(XNamespace.Xmlns + "vd", Vd),
            new XAttribute(XNamespace.Xmlns + "dt", Dt),
            new XAttribute(XNamespace.Xmlns + "bs", Bs),
            new XElement(Merc + "localTransactionId", localTransactionId),
            Login(Merc + "initiator", initiator),
            content);

    /// <summary>
    /// Wraps a login in vd:login; used for the initiator and for each responsible or specified
    /// person, and read back only for the initiator.
    /// </summary>
    private static XElement Login(XName name, string login) => new(name, new XElement(Vd + "login", login));

    /// <summary>
    /// The role becomes the element name in the vd namespace; null business-entity fields are left
    /// out, and Ref also drops an empty enterprise GUID.
    /// </summary>
    private static XElement Party(string role, MercuryParty p) =>
        new(Vd + role,
            new XElement(Dt + "businessEntity",
                Optional(Bs + "guid", p.BusinessEntityGuid),
                Optional(Dt + "name", p.Name),
                Optional(Dt + "inn", p.Inn)),
            Ref(Dt + "enterprise", p.EnterpriseGuid));

    /// <summary>
    /// Inverse of Party; a missing party or field gives null values in the record.
    /// </summary>
    private static MercuryParty ReadParty(XElement? party)
    {
        var entity = party?.Element(Dt + "businessEntity");
        return new MercuryParty(Text(entity, Dt + "name")!, Text(entity, Bs + "guid")!, Text(entity, Dt + "inn")!,
            GuidOf(party?.Element(Dt + "enterprise"))!);
    }

    /// <summary>
    /// The GUID is written before the name; readers look up children by name, so their order does
    /// not affect reading.
    /// </summary>
    private static XElement Unit(string? name, string? guid) =>
        new(Vd + "unit", Optional(Bs + "guid", guid), Optional(Dt + "name", name));

    /// <summary>
    /// The waybill element is always written, even without a number or date, and always carries the
    /// fixed type element.
    /// </summary>
    private static XElement Waybill(string? number, DateOnly? date) =>
        new(Vd + "waybill",
            Optional(Vd + "issueNumber", number),
            date is { } d ? new XElement(Vd + "issueDate", Day(d)) : null,
            new XElement(Vd + "type", "1"));

    /// <summary>Ссылка на справочник по GUID; без GUID элемента нет.</summary>
    private static XElement? Ref(XName name, string? guid) =>
        string.IsNullOrEmpty(guid) ? null : new XElement(name, new XElement(Bs + "guid", guid));

    /// <summary>
    /// Only null drops the element; an empty string still writes an empty element and reads back as
    /// an empty string, unlike Ref, which also drops empty GUIDs.
    /// </summary>
    private static XElement? Optional(XName name, string? value) => value is null ? null : new XElement(name, value);

    /// <summary>
    /// Keeps the offset, and the F specifiers drop trailing zeros, e.g. half a second gives .5 and
    /// a whole second no fraction; ParseDateTime reads all these forms back.
    /// </summary>
    private static string Stamp(DateTimeOffset at) => at.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);
    private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant decimal text without an exponent, e.g. 12.5m gives "12.5", matching
    /// XmlConvert.ToDecimal in ParseDecimal.
    /// </summary>
    private static string Number(decimal d) => XmlConvert.ToString(d);

    /// <summary>
    /// Writes the XML declaration and indented UTF-8 without a byte order mark.
    /// </summary>
    private static byte[] Save(XElement root)
    {
        var document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        using var stream = new MemoryStream();
        // The writer sits in an inner using, so it is flushed and disposed before ToArray reads
        // the stream; read earlier, the bytes could be incomplete.
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            document.Save(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// A root-less document is reported as XmlException, the error type KindOf already catches.
    /// </summary>
    private static XElement Load(byte[] data)
    {
        using var stream = new MemoryStream(data);
        return XDocument.Load(stream).Root ?? throw new XmlException("Empty application data.");
    }

    private static XElement Expect(byte[] data, string name)
    {
        var root = Load(data);
        // Compares the full name, namespace included, unlike KindOf.
        return root.Name == Merc + name
            ? root
            : throw new FormatException($"The application data is {root.Name.LocalName}, not {name}.");
    }

    /// <summary>
    /// A missing initiator reads as an empty string rather than null.
    /// </summary>
    private static string InitiatorOf(XElement root) => Text(root.Element(Merc + "initiator"), Vd + "login") ?? "";

    /// <summary>
    /// A missing parent or child gives null, which is how absent optional elements come back.
    /// </summary>
    private static string? Text(XElement? parent, XName name) => parent?.Element(name)?.Value;

    private static string? GuidOf(XElement? reference) => Text(reference, Bs + "guid");

    /// <summary>
    /// Null stays null; present text must parse, otherwise FormatException is thrown.
    /// </summary>
    private static DateTimeOffset? ParseDateTime(string? s) =>
        s is null ? null : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.None);

    /// <summary>
    /// Accepts only the year-month-day form that Day writes.
    /// </summary>
    private static DateOnly? ParseDate(string? s) =>
        s is null ? null : DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing volume reads as 0 instead of failing.
    /// </summary>
    private static decimal ParseDecimal(string? s) => s is null ? 0m : XmlConvert.ToDecimal(s);
}
