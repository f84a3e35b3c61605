/*
 * Builds and reads UPD XML files in the tax-service format. Both builders pass a lambda to Write,
 * which opens a windows-1251 XmlWriter, writes the shared Файл root with the file id, format and
 * program versions and the sender/recipient block, then runs the lambda to write the title body.
 * Party, Signer, FullName and Vat are element writers shared by both titles, while Date, Time,
 * Money, Num and Cut fix the text form of every value. ParseSellerTitle works the other way: it
 * reads a seller title back into an UpdDocument through ParseParty, ParseDate and ParseDecimal,
 * and returns a Refused error instead of throwing when the file cannot be used. Creation times are
 * shifted to UTC+3 before formatting, so the file name, date and time attributes all show the same
 * Moscow instant.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ZennoZo.Application.Edo;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Edo;

namespace ZennoZo.Adapters.Edo.Fns;

/// <summary>
/// УПД по формату ФНС 5.03 (приказ ЕД-7-26/970@): титул продавца (ON_NSCHFDOPPR, КНД 1115131),
/// титул покупателя (ON_NSCHFDOPPOK, КНД 1115132) и разбор титула продавца. Дата и время
/// формирования — московские, кодировка — windows-1251.
/// </summary>
public sealed class FnsUpdFormat : IUpdFormat
{
    /// <summary>
    /// Written into ВерсФорм of every file by Write and also exposed as FormatVersion.
    /// </summary>
    public const string Version = "5.03";

    /// <summary>
    /// The prefixes start the file names built by FileName, and the KND values are written on the
    /// title element. SellerKnd is also the value ParseSellerTitle checks before it accepts a file.
    /// </summary>
    public const string SellerPrefix = "ON_NSCHFDOPPR";
    public const string SellerKnd = "1115131";
    public const string BuyerPrefix = "ON_NSCHFDOPPOK";
    public const string BuyerKnd = "1115132";

    /// <summary>
    /// Used for ПоФактХЖ on every seller title, for НаимДокОпр when the function is Transfer, and
    /// for НаимДокОпрПр in the buyer title.
    /// </summary>
    private const string TransferName =
        "Документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)";
    /// <summary>
    /// Written as КодСтр of every address; ParseSellerTitle also uses it as the currency code when
    /// a file has no КодОКВ.
    /// </summary>
    private const string Russia = "643";
    /// <summary>
    /// A fixed offset with no daylight-saving rule. ToOffset with it turns 21:30 UTC into 00:30 of
    /// the next day, and that next-day date also goes into the file name.
    /// </summary>
    private static readonly TimeSpan Moscow = TimeSpan.FromHours(3);

    /// <summary>
    /// Code page 1251 needs the code-pages provider registered before the first read of
    /// <see cref="Windows1251"/>, both for writing and for XDocument reading the declaration.
    /// </summary>
    static FnsUpdFormat()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Calls GetEncoding on every access. It works because reading this static member first runs
    /// the static constructor that registers the provider.
    /// </summary>
    public static Encoding Windows1251 => Encoding.GetEncoding(1251);

    public string FormatVersion => Version;

    /// <summary>
    /// Имя файла: префикс, получатель, отправитель, дата (московская) и GUID файла.
    /// </summary>
    private static string FileName(string prefix, UpdTitleContext context) =>
        $"{prefix}_{context.RecipientId}_{context.SenderId}_{context.CreatedAt.ToOffset(Moscow):yyyyMMdd}_{context.FileGuid:D}";

    /// <summary>
    /// The seller title body is written in a fixed order: Документ attributes, СвСчФакт,
    /// ТаблСчФакт, СвПродПер, then Подписант. Moving a block moves its element in the output.
    /// </summary>
    public UpdFile BuildSellerTitle(UpdDocument document, UpdTitleContext context)
    {
        var fileId = FileName(SellerPrefix, context);
        // Computed once, so ДатаИнфПр and ВремИнфПр come from the same instant that FileName
        // formats.
        var created = context.CreatedAt.ToOffset(Moscow);
        return Write(fileId, context, xml =>
        {
            xml.WriteStartElement("Документ");
            xml.WriteAttributeString("КНД", SellerKnd);
            xml.WriteAttributeString("Функция", document.Function);
            xml.WriteAttributeString("ПоФактХЖ", TransferName);
            // Invoice gives "Счет-фактура" and Transfer gives TransferName. Any other function
            // value, InvoiceAndTransfer included, falls to the combined name.
            xml.WriteAttributeString("НаимДокОпр", document.Function switch
            {
                UpdFunctions.Invoice => "Счет-фактура",
                UpdFunctions.Transfer => TransferName,
                _ => "Счет-фактура и документ об отгрузке товаров (выполнении работ), передаче имущественных прав (документ об оказании услуг)",
            });
            xml.WriteAttributeString("ДатаИнфПр", Date(created));
            xml.WriteAttributeString("ВремИнфПр", Time(created));
            // CompilerName, when set, replaces the seller's name. The result is cut to 1000
            // characters.
            xml.WriteAttributeString("НаимЭконСубСост", Cut(context.CompilerName ?? document.Seller.Name, 1000));

            xml.WriteStartElement("СвСчФакт");
            xml.WriteAttributeString("НомерДок", document.Number);
            xml.WriteAttributeString("ДатаДок", Date(document.Date));
            // Parties are written as the seller, then the optional shipper/consignee pair, then
            // the buyer.
            Party(xml, "СвПрод", document.Seller);
            if (document.Consignee is { } consignee)
            {
                // The shipper is the seller itself ("он же"), the consignee goes as given.
                xml.WriteStartElement("ГрузОт");
                xml.WriteElementString("ОнЖе", "он же");
                xml.WriteEndElement();
                Party(xml, "ГрузПолуч", consignee);
            }
            Party(xml, "СвПокуп", document.Buyer);
            xml.WriteStartElement("ДенИзм");
            xml.WriteAttributeString("КодОКВ", document.CurrencyCode);
            xml.WriteEndElement();
            xml.WriteEndElement(); // СвСчФакт

            xml.WriteStartElement("ТаблСчФакт");
            // Each line becomes one СведТов. Price and the net and gross amounts are left out when
            // null, while quantity, unit and VAT rate are always written. line.Codes must not be
            // null, since its Count is read.
            foreach (var line in document.Lines)
            {
                xml.WriteStartElement("СведТов");
                xml.WriteAttributeString("НомСтр", line.LineNo.ToString(CultureInfo.InvariantCulture));
                xml.WriteAttributeString("НаимТов", Cut(line.Name, 1000));
                xml.WriteAttributeString("ОКЕИ_Тов", line.UnitCode);
                xml.WriteAttributeString("НаимЕдИзм", line.UnitName);
                // Num keeps up to eleven fractional digits and drops trailing zeros, so 2.500 is
                // written as "2.5" and 3 as "3".
                xml.WriteAttributeString("КолТов", Num(line.Quantity));
                if (line.Price is { } price) xml.WriteAttributeString("ЦенаТов", Money(price));
                if (line.AmountWithoutVat is { } net) xml.WriteAttributeString("СтТовБезНДС", Money(net));
                xml.WriteAttributeString("НалСт", line.VatRate);
                if (line.AmountWithVat is { } gross) xml.WriteAttributeString("СтТовУчНал", Money(gross));
                // Every line is written as "без акциза"; no excise amount is ever emitted.
                xml.WriteStartElement("Акциз");
                xml.WriteElementString("БезАкциз", "без акциза");
                xml.WriteEndElement();
                // Vat writes either the line's VAT sum or the "без НДС" marker when VatAmount is
                // null.
                Vat(xml, "СумНал", line.VatAmount);
                xml.WriteStartElement("ДопСведТов");
                // ПрТовРаб is fixed at "1" for every line, and КодТов carries the line's Gtin.
                xml.WriteAttributeString("ПрТовРаб", "1");
                xml.WriteAttributeString("КодТов", line.Gtin);
                xml.WriteAttributeString("НаимЕдИзм", line.UnitName);
                // Marking codes of the line, one КИЗ each.
                if (line.Codes.Count > 0)
                {
                    xml.WriteStartElement("НомСредИдентТов");
                    foreach (var code in line.Codes) xml.WriteElementString("КИЗ", code);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement(); // ДопСведТов
                xml.WriteEndElement(); // СведТов
            }
            xml.WriteStartElement("ВсегоОпл");
            xml.WriteAttributeString("СтТовБезНДСВсего", Money(document.TotalWithoutVat));
            xml.WriteAttributeString("СтТовУчНалВсего", Money(document.TotalWithVat));
            // The total VAT sum is written only if at least one line has a VatAmount. Otherwise
            // the total is marked "без НДС" and TotalVat is not read.
            Vat(xml, "СумНалВсего", document.Lines.Any(l => l.VatAmount is not null) ? document.TotalVat : null);
            xml.WriteEndElement();
            xml.WriteEndElement(); // ТаблСчФакт

            xml.WriteStartElement("СвПродПер");
            xml.WriteStartElement("СвПер");
            xml.WriteAttributeString("СодОпер", "Товары переданы");
            // The transfer date falls back to the document date when ShippedOn is null.
            xml.WriteAttributeString("ДатаПер", Date(document.ShippedOn ?? document.Date));
            xml.WriteStartElement("ОснПер");
            // A null, empty or whitespace basis gets the fixed no-basis wording and no number.
            // Otherwise the wording is "Документ-основание" and the number is cut to 255
            // characters.
            if (string.IsNullOrWhiteSpace(document.BasisDocument))
                xml.WriteAttributeString("РеквНаимДок", "Без документа-основания");
            else
            {
                xml.WriteAttributeString("РеквНаимДок", "Документ-основание");
                xml.WriteAttributeString("РеквНомерДок", Cut(document.BasisDocument, 255));
            }
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement(); // СвПродПер

            // The signer block must come last inside Документ, just before its closing call.
            Signer(xml, context.Signer);
            xml.WriteEndElement(); // Документ
        });
    }

    /// <summary>
    /// Writes the buyer's answer to a seller file. It refers to that file by id, date, raw time
    /// string and Base64 signature, and repeats the seller document's function, number and date.
    /// </summary>
    public UpdFile BuildBuyerTitle(UpdDocument sellerDocument, UpdSellerFileRef sellerFile, UpdAcceptance acceptance,
        UpdTitleContext context)
    {
        var fileId = FileName(BuyerPrefix, context);
        var created = context.CreatedAt.ToOffset(Moscow);
        return Write(fileId, context, xml =>
        {
            xml.WriteStartElement("ИнфПок");
            xml.WriteAttributeString("КНД", BuyerKnd);
            xml.WriteAttributeString("ДатаИнфПок", Date(created));
            xml.WriteAttributeString("ВремИнфПок", Time(created));
            // CompilerName, when set, takes priority over the buyer's name from the seller
            // document.
            xml.WriteAttributeString("НаимЭконСубСост", Cut(context.CompilerName ?? sellerDocument.Buyer.Name, 1000));

            // The seller's file and its signature, as the answer refers to them.
            xml.WriteStartElement("ИдИнфПрод");
            xml.WriteAttributeString("ИдФайлИнфПр", sellerFile.FileId);
            xml.WriteAttributeString("ДатаФайлИнфПр", Date(sellerFile.Date));
            // The seller file's time is copied as given and not reformatted, unlike the date
            // beside it.
            xml.WriteAttributeString("ВремФайлИнфПр", sellerFile.Time);
            xml.WriteElementString("ЭП", sellerFile.SignatureBase64);
            xml.WriteEndElement();

            xml.WriteStartElement("СодФХЖ4");
            xml.WriteAttributeString("НаимДокОпрПр", TransferName);
            xml.WriteAttributeString("Функция", sellerDocument.Function);
            xml.WriteAttributeString("НомСчФИнфПр", sellerDocument.Number);
            xml.WriteAttributeString("ДатаСчФИнфПр", Date(sellerDocument.Date));
            xml.WriteStartElement("СвПрин");
            xml.WriteAttributeString("СодОпер", Cut(acceptance.Operation, 255));
            xml.WriteAttributeString("ДатаПрин", Date(acceptance.AcceptedOn));
            xml.WriteStartElement("КодСодОпер");
            // КодИтога is the numeric value of the UpdAcceptanceResult member, so renumbering that
            // enum changes the code written.
            xml.WriteAttributeString("КодИтога", ((int)acceptance.Result).ToString(CultureInfo.InvariantCulture));
            // Details of a discrepancy act are written only for a result other than Accepted that
            // also carries an act. On Accepted any act is ignored.
            if (acceptance.Result != UpdAcceptanceResult.Accepted && acceptance.DiscrepancyDocument is { } act)
            {
                xml.WriteAttributeString("НаимДокРасх", Cut(act.Name, 255));
                xml.WriteAttributeString("НомДокРасх", Cut(act.Number, 255));
                xml.WriteAttributeString("ДатаДокРасх", Date(act.Date));
            }
            xml.WriteEndElement(); // КодСодОпер
            xml.WriteEndElement(); // СвПрин
            xml.WriteEndElement(); // СодФХЖ4

            // Discrepancies as text records "Расхождение1", "Расхождение2"… in list order.
            if (acceptance.HasDiscrepancies)
            {
                xml.WriteStartElement("ИнфПолФХЖ4");
                // The index is zero-based, so the first discrepancy becomes "Расхождение1". A null
                // Note is written as an empty value, cut to 2000 characters.
                foreach (var (d, i) in acceptance.Discrepancies.Select((d, i) => (d, i)))
                {
                    xml.WriteStartElement("ТекстИнф");
                    xml.WriteAttributeString("Идентиф", $"Расхождение{i + 1}");
                    xml.WriteAttributeString("Значен", Cut(d.Note ?? "", 2000));
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }

            Signer(xml, context.Signer);
            xml.WriteEndElement(); // ИнфПок
        });
    }

    /// <summary>
    /// Only an XmlException becomes an Unreadable result; any other failure while loading
    /// propagates to the caller.
    /// </summary>
    public RegulatoryResult<UpdParsedSellerTitle> ParseSellerTitle(byte[] xml)
    {
        XElement root;
        try
        {
            using var stream = new MemoryStream(xml);
            // XDocument.Load picks the encoding from the XML declaration. For windows-1251 that
            // needs the provider the static constructor registers.
            root = XDocument.Load(stream).Root!;
        }
        catch (XmlException e)
        {
            return Unreadable("файл не является XML: " + e.Message);
        }
        var document = root.Element("Документ");
        var header = document?.Element("СвСчФакт");
        // The file is accepted only if the root is Файл, Документ carries SellerKnd and a СвСчФакт
        // header exists. Buyer titles and other forms are refused here.
        if (root.Name != "Файл" || document?.Attribute("КНД")?.Value != SellerKnd || header is null)
            return Unreadable("это не титул продавца УПД (КНД " + SellerKnd + ").");

        var fileId = root.Attribute("ИдФайл")?.Value;
        var number = header.Attribute("НомерДок")?.Value;
        // The file id, number, ДатаИнфПр and ДатаДок (exact dd.MM.yyyy) and both the seller and
        // buyer must all be readable. Any one missing gives the same combined error, and the
        // pattern variables bound here are used further down.
        if (string.IsNullOrWhiteSpace(fileId) || string.IsNullOrWhiteSpace(number)
            || ParseDate(document.Attribute("ДатаИнфПр")?.Value) is not { } fileDate
            || ParseDate(header.Attribute("ДатаДок")?.Value) is not { } date
            || ParseParty(header.Element("СвПрод")) is not { } seller
            || ParseParty(header.Element("СвПокуп")) is not { } buyer)
            return Unreadable("нет идентификатора файла, номера, даты или сторон документа.");

        // ИдОтпр and ИдПол from this block become the EdoId of the seller and the buyer.
        var participants = root.Element("СвУчДокОбор");
        var lines = new List<UpdLine>();
        // A missing table gives an empty line list, not an error.
        foreach (var row in document.Element("ТаблСчФакт")?.Elements("СведТов") ?? [])
        {
            var extra = row.Element("ДопСведТов");
            // КИЗ values are trimmed, and an empty list is passed to UpdLine as null.
            var codes = extra?.Element("НомСредИдентТов")?.Elements("КИЗ").Select(k => k.Value.Trim()).ToList() ?? [];
            // A row without a parsable number or quantity fails the whole parse.
            if (!int.TryParse(row.Attribute("НомСтр")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lineNo)
                || ParseDecimal(row.Attribute("КолТов")?.Value) is not { } quantity)
                return Unreadable("строка таблицы без номера или количества.");
            // The other row fields take defaults. The unit code defaults to "796", the unit name
            // is taken from the row, then from ДопСведТов, then "шт", and the VAT rate defaults to
            // "без НДС". The VAT amount comes from the nested СумНал/СумНал, so a БезНДС marker
            // written by Vat reads back as null.
            lines.Add(new UpdLine(lineNo, row.Attribute("НаимТов")?.Value ?? "",
                extra?.Attribute("КодТов")?.Value ?? "", quantity,
                row.Attribute("ОКЕИ_Тов")?.Value ?? "796",
                row.Attribute("НаимЕдИзм")?.Value ?? extra?.Attribute("НаимЕдИзм")?.Value ?? "шт",
                ParseDecimal(row.Attribute("ЦенаТов")?.Value),
                ParseDecimal(row.Attribute("СтТовБезНДС")?.Value),
                row.Attribute("НалСт")?.Value ?? "без НДС",
                ParseDecimal(row.Element("СумНал")?.Element("СумНал")?.Value),
                ParseDecimal(row.Attribute("СтТовУчНал")?.Value),
                codes.Count > 0 ? codes : null));
        }

        var transfer = document.Element("СвПродПер")?.Element("СвПер");
        // The function defaults to InvoiceAndTransfer and the currency to Russia, and the
        // consignee is null when ГрузПолуч is absent. Only the basis number is read back, so a
        // title written without a basis returns null there.
        var parsed = new UpdDocument(
            document.Attribute("Функция")?.Value ?? UpdFunctions.InvoiceAndTransfer,
            number, date,
            seller with { EdoId = participants?.Attribute("ИдОтпр")?.Value },
            buyer with { EdoId = participants?.Attribute("ИдПол")?.Value },
            lines,
            ParseParty(header.Element("ГрузПолуч")),
            ParseDate(transfer?.Attribute("ДатаПер")?.Value),
            header.Element("ДенИзм")?.Attribute("КодОКВ")?.Value ?? Russia,
            transfer?.Element("ОснПер")?.Attribute("РеквНомерДок")?.Value);
        // The creation time is kept as the raw attribute string, or empty if absent.
        // BuildBuyerTitle later writes it back unchanged.
        return RegulatoryResult<UpdParsedSellerTitle>.Ok(new UpdParsedSellerTitle(
            fileId, fileDate, document.Attribute("ВремИнфПр")?.Value ?? "", parsed));
    }

    /// <summary>
    /// Every parse failure is a Refused error with code UPD_UNREADABLE and system "edo".
    /// </summary>
    private static RegulatoryError Unreadable(string why) =>
        new(RegulatoryErrorKind.Refused, "UPD_UNREADABLE", "УПД не прочитан: " + why) { System = "edo" };

    private static UpdFile Write(string fileId, UpdTitleContext context, Action<XmlWriter> body)
    {
        using var stream = new MemoryStream();
        // Windows1251 sets both the byte encoding and the declaration written by
        // WriteStartDocument.
        var settings = new XmlWriterSettings { Encoding = Windows1251, Indent = true };
        // The writer is disposed before ToArray, so its buffer reaches the stream.
        using (var xml = XmlWriter.Create(stream, settings))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("Файл");
            xml.WriteAttributeString("ИдФайл", fileId);
            xml.WriteAttributeString("ВерсФорм", Version);
            // The program version is cut to 40 characters; the sender and recipient ids are
            // written uncut.
            xml.WriteAttributeString("ВерсПрог", Cut(context.ProgramVersion, 40));
            xml.WriteStartElement("СвУчДокОбор");
            xml.WriteAttributeString("ИдОтпр", context.SenderId);
            xml.WriteAttributeString("ИдПол", context.RecipientId);
            xml.WriteEndElement();
            // The body lambda runs inside Файл after СвУчДокОбор and must close every element it
            // opens, because the next WriteEndElement is meant to close Файл.
            body(xml);
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }
        // The file id returned is the same string written into ИдФайл.
        return new UpdFile(fileId, stream.ToArray());
    }

    /// <summary>
    /// A 12-digit INN is an individual entrepreneur (СвИП), any other a legal entity (СвЮЛУч).
    /// </summary>
    private static void Party(XmlWriter xml, string element, UpdParty party)
    {
        // Trimming first means spaces around the INN do not change the 12-character test. A
        // 10-digit INN, or any other length, goes to the legal-entity branch.
        var inn = party.Inn.Trim();
        xml.WriteStartElement(element);
        xml.WriteStartElement("ИдСв");
        if (inn.Length == 12)
        {
            xml.WriteStartElement("СвИП");
            xml.WriteAttributeString("ИННФЛ", inn);
            // A leading "ИП " is stripped, case-insensitively, before the name goes to FullName.
            // So "ИП Петров Пётр" is passed on as "Петров Пётр".
            FullName(xml, party.Name.StartsWith("ИП ", StringComparison.OrdinalIgnoreCase) ? party.Name[3..] : party.Name);
            xml.WriteEndElement();
        }
        else
        {
            xml.WriteStartElement("СвЮЛУч");
            xml.WriteAttributeString("НаимОрг", Cut(party.Name, 1000));
            xml.WriteAttributeString("ИННЮЛ", inn);
            // КПП is written trimmed and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(party.Kpp)) xml.WriteAttributeString("КПП", party.Kpp.Trim());
            xml.WriteEndElement();
        }
        xml.WriteEndElement(); // ИдСв
        // The address is optional. When present it always goes as free text with the Russia
        // country code, cut to 1000 characters.
        if (!string.IsNullOrWhiteSpace(party.Address))
        {
            xml.WriteStartElement("Адрес");
            xml.WriteStartElement("АдрИнф");
            xml.WriteAttributeString("КодСтр", Russia);
            xml.WriteAttributeString("АдрТекст", Cut(party.Address, 1000));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
    }

    /// <summary>
    /// Mirrors Party, checking the legal-entity form first. An individual entrepreneur's name is
    /// rebuilt as "ИП " plus the non-blank ФИО parts joined by spaces, so a name Party wrote with
    /// the prefix reads back with it. Returns null when the element is missing or has no INN.
    /// </summary>
    private static UpdParty? ParseParty(XElement? element)
    {
        var id = element?.Element("ИдСв");
        var address = element?.Element("Адрес")?.Element("АдрИнф")?.Attribute("АдрТекст")?.Value;
        if (id?.Element("СвЮЛУч") is { } org && org.Attribute("ИННЮЛ")?.Value is { } orgInn)
            return new UpdParty(org.Attribute("НаимОрг")?.Value ?? "", orgInn, org.Attribute("КПП")?.Value, address);
        if (id?.Element("СвИП") is { } ip && ip.Attribute("ИННФЛ")?.Value is { } ipInn)
        {
            var fio = ip.Element("ФИО");
            var name = string.Join(' ', new[] { fio?.Attribute("Фамилия")?.Value, fio?.Attribute("Имя")?.Value, fio?.Attribute("Отчество")?.Value }
                .Where(p => !string.IsNullOrWhiteSpace(p)));
            return new UpdParty("ИП " + name, ipInn, null, address);
        }
        return null;
    }

    /// <summary>
    /// ТипПодпис and СпосПодтПолном are always "1", and the position is cut to 128 characters.
    /// </summary>
    private static void Signer(XmlWriter xml, UpdPerson signer)
    {
        xml.WriteStartElement("Подписант");
        xml.WriteAttributeString("ТипПодпис", "1");
        xml.WriteAttributeString("СпосПодтПолном", "1");
        xml.WriteAttributeString("Должн", Cut(signer.Position, 128));
        FullName(xml, signer);
        xml.WriteEndElement();
    }

    /// <summary>
    /// The string overload goes through UpdPerson.Parse, so party names and signers share one ФИО
    /// writer.
    /// </summary>
    private static void FullName(XmlWriter xml, string name) => FullName(xml, UpdPerson.Parse(name, ""));

    /// <summary>
    /// Surname and name are always written, even when empty, while the patronymic is written only
    /// if not blank. Each is cut to 60 characters.
    /// </summary>
    private static void FullName(XmlWriter xml, UpdPerson person)
    {
        xml.WriteStartElement("ФИО");
        xml.WriteAttributeString("Фамилия", Cut(person.Surname, 60));
        xml.WriteAttributeString("Имя", Cut(person.Name, 60));
        if (!string.IsNullOrWhiteSpace(person.Patronymic)) xml.WriteAttributeString("Отчество", Cut(person.Patronymic, 60));
        xml.WriteEndElement();
    }

    /// <summary>
    /// VAT amount element: the sum, or "без НДС" when there is none.
    /// </summary>
    private static void Vat(XmlWriter xml, string element, decimal? amount)
    {
        xml.WriteStartElement(element);
        if (amount is { } vat) xml.WriteElementString("СумНал", Money(vat));
        else xml.WriteElementString("БезНДС", "без НДС");
        xml.WriteEndElement();
    }

    /// <summary>
    /// Date formats the offset the value already carries, so callers convert to Moscow first. Time
    /// uses dots, so 14:05:09 becomes "14.05.09".
    /// </summary>
    private static string Date(DateTimeOffset d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    private static string Date(DateOnly d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    private static string Time(DateTimeOffset d) => d.ToString("HH.mm.ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Money always has two decimals: 10 becomes "10.00" and 12.5 becomes "12.50".
    /// </summary>
    private static string Money(decimal d) => d.ToString("0.00", CultureInfo.InvariantCulture);
    private static string Num(decimal d) => d.ToString("0.###########", CultureInfo.InvariantCulture);
    /// <summary>
    /// s must not be null. The cut counts UTF-16 characters, so a string of 1200 characters keeps
    /// its first 1000.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Only the exact dd.MM.yyyy form is accepted; null or any other text gives null.
    /// </summary>
    private static DateOnly? ParseDate(string? s) =>
        DateOnly.TryParseExact(s, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Invariant culture is used, so the point is the decimal separator. Null or unparsable text
    /// gives null rather than zero.
    /// </summary>
    private static decimal? ParseDecimal(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
}
