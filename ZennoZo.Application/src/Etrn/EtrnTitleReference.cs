using System.Xml;
using System.Xml.Linq;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Данные входящего документа, на который возникает ответная запись. Хранятся реквизиты и идентификатор
/// файла из входящего XML и подпись к нему, чтобы на исходный документ можно было сослаться и
/// сохранить цепочку процессов.
/// </summary>
public sealed record EtrnTitleReference(
    string FileId,
    string Date,
    string Time,
    string SignatureBase64)
{
    public static EtrnTitleReference? From(byte[]? xml, byte[]? signature)
    {
        if (xml is null || signature is null || signature.Length == 0)
            return null;

        try
        {
            using var stream = new MemoryStream(xml);
            // A DOCTYPE makes the reader throw XmlException, so such input returns null below
            // instead of being parsed.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
            using var reader = XmlReader.Create(stream, readerSettings);
            var document = XDocument.Load(reader).Root;
            var primary = document?.Element("Документ");
            var fileId = (string?)document?.Attribute("ИдФайл");
            // Date and time come from the first attribute of Документ whose name starts with "Дат"
            // or "Вр", compared ordinally.
            var date = primary?.Attributes().FirstOrDefault(a => a.Name.LocalName.StartsWith("Дат", StringComparison.Ordinal))?.Value;
            var time = primary?.Attributes().FirstOrDefault(a => a.Name.LocalName.StartsWith("Вр", StringComparison.Ordinal))?.Value;
            // A missing file id, date or time gives null, never a partial reference.
            return fileId is null || date is null || time is null
                ? null
                : new EtrnTitleReference(fileId, date, time, Convert.ToBase64String(signature));
        }
        catch (XmlException)
        {
            return null;
        }
    }
}
