/*
 * Parses an incoming ETrN title 1 XML into a Title1 record. Read locates the content element,
 * derives participant IDs from the file ID attribute and builds each side through Party. Shipper
 * and consignee are required, while carrier, number, date and delivery address may be absent.
 * Malformed XML, a DTD or a missing required part gives null instead of an exception.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Читает из входящего титула 1 ЭТрН (формат ФНС) то, из чего заводится входящая накладная:
/// номер и дату, грузоотправителя, грузополучателя, перевозчика и адрес доставки.
/// </summary>
public static class EtrnTitle1Reader
{
    /// <summary>
    /// Registers the code-page encodings once, so documents whose XML declaration names a legacy
    /// non-Unicode encoding can be decoded by XmlReader.
    /// </summary>
    static EtrnTitle1Reader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Сведения титула 1.</summary>
    public sealed record Title1(
        string? FileId,
        string? Number,
        DateOnly? Date,
        EtrnParty Shipper,
        EtrnParty Consignee,
        EtrnParty? Carrier,
        string? DeliveryAddress);

    /// <summary>Разбирает титул; нечитаемый XML или титул без сторон даёт <c>null</c>.</summary>
    public static Title1? Read(byte[] xml)
    {
        try
        {
            using var stream = new MemoryStream(xml);
            // DTDs are prohibited; a document containing one raises XmlException, which Read turns
            // into null.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            var root = XDocument.Load(reader).Root;
            var content = root?.Element("Документ")?.Element("СодИнфГО");
            if (root is null || content is null) return null;

            // ИдФайл титула 1 называет участников ЭПД: ON_TRNACLGROT_перевозчик_грузополучатель_грузоотправитель_0_….
            var fileId = (string?)root.Attribute("ИдФайл");
            // IDs are taken only when the second part is TRNACLGROT and there are at least five
            // parts, e.g. ON_TRNACLGROT_A_B_C_0_x gives carrier A, consignee B, shipper C in
            // ids[0..2]. Otherwise ids holds three nulls and no party gets an ID.
            var ids = fileId?.Split('_') is { Length: > 4 } parts && parts[1] == "TRNACLGROT" ? parts[2..5] : new string[3];
            var shipper = Party(content.Element("СвГО")?.Element("РекИдентГО"), ids[2]);
            var consigneeInfo = content.Element("СвГП");
            var consignee = Party(consigneeInfo?.Element("РекИдентГП"), ids[1]);
            // A side whose identification block is missing, or holds neither organisation nor
            // entrepreneur data, counts as absent and rejects the whole title.
            if (shipper is null || consignee is null) return null;

            // The date must be exactly day.month.year with dots; any other form, or no attribute,
            // gives a null date rather than a failure.
            var date = DateOnly.TryParseExact((string?)content.Attribute("ДатаТрН"), "dd.MM.yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateOnly?)null;
            // Delivery address from the consignee block; blank text becomes null in the result.
            var address = (string?)consigneeInfo?.Element("АдресДостГр")?.Element("АдресИнф")?.Attribute("АдрТекст");
            return new Title1(
                fileId,
                (string?)content.Attribute("НомерТрН"),
                date,
                shipper,
                consignee,
                Party(content.Element("СвПер"), ids[0]),
                string.IsNullOrWhiteSpace(address) ? null : address);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// An organisation gives name, INN and KPP; an individual entrepreneur gives "ИП " plus the
    /// non-blank name parts joined by spaces, e.g. surname A and first name B with no patronymic
    /// give "ИП A B". Both attach the address and participant ID.
    /// </summary>
    private static EtrnParty? Party(XElement? participant, string? participantId)
    {
        // Blank IDs become null, so a short file ID never yields an empty-string ID.
        participantId = string.IsNullOrWhiteSpace(participantId) ? null : participantId;
        var id = participant?.Element("ИдСв");
        if (id is null) return null;
        var address = (string?)participant!.Element("Адрес")?.Element("АдрИнф")?.Attribute("АдрТекст");
        if (id.Element("СвЮЛУч") is { } org)
            return new EtrnParty((string?)org.Attribute("НаимОрг") ?? "", (string?)org.Attribute("ИННЮЛ"),
                (string?)org.Attribute("КПП"), address, participantId);
        if (id.Element("СвИП") is { } ip)
        {
            var fio = ip.Element("ФИО");
            var name = string.Join(' ', new[] { "Фамилия", "Имя", "Отчество" }
                .Select(a => (string?)fio?.Attribute(a)).Where(p => !string.IsNullOrWhiteSpace(p)));
            return new EtrnParty("ИП " + name, (string?)ip.Attribute("ИННФЛ"), null, address, participantId);
        }
        return null;
    }
}
