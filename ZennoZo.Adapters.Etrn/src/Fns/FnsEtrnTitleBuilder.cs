/*
 * Builds the four XML titles of an electronic transport waybill and returns each as windows-1251
 * bytes in an EtrnTitleFile, together with its file name and format version. Each Build method
 * first collects every missing prerequisite into one list and throws a single DomainException
 * naming them all, and only then writes XML. Title 1 writes its whole document inline from the
 * draft, the profile and the fleet vehicle. Titles 2–4 share Write for the Файл root and pass a
 * callback for the Документ body, which holds a Reference to the previous title's file id, date,
 * time and signature. Times are moved to UTC+3 before formatting, and Cut truncates text to a
 * fixed length per attribute.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using ZennoZo.Application.Etrn;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Adapters.Etrn.Fns;

/// <summary>
/// Сборка XML титулов 1–4 ЭТрН по формату ФНС 5.01 (КНД 1110339–1110342):
/// время — московское (UTC+3), кодировка — windows-1251.
/// </summary>
public sealed class FnsEtrnTitleBuilder : IEtrnTitleBuilder
{
    /// <summary>
    /// Written as ВерсФорм in every root element, and returned both in each EtrnTitleFile and
    /// through FormatVersion.
    /// </summary>
    public const string Version = "5.01";

    /// <summary>
    /// Each title has a file-name prefix, a form code written as КНД, a document name written as
    /// ПоФактХЖ and an operation text. Title 3 has two texts, one for acceptance and one for
    /// refusal, chosen by whether a refusal reason is filled in.
    /// </summary>
    public const string Title1Prefix = "ON_TRNACLGROT";
    public const string Title1Knd = "1110339";
    public const string Title1Name = "Транспортная накладная, информация грузоотправителя";
    public const string Title1Operation =
        "Лицом, осуществляющим погрузку груза, при указанных обстоятельствах передан водителю груз с указанными характеристиками";

    public const string Title2Prefix = "ON_TRNACLPPRIN";
    public const string Title2Knd = "1110340";
    public const string Title2Name = "Транспортная накладная, информация перевозчика о приеме груза";
    public const string Title2Operation =
        "Груз принят к перевозке водителем, уполномоченным перевозчиком на перевозку груза, от лица, осуществившего погрузку груза в транспортное средство";

    public const string Title3Prefix = "ON_TRNACLGRPO";
    public const string Title3Knd = "1110341";
    public const string Title3Name = "Транспортная накладная, информация грузополучателя о приеме груза";
    public const string Title3Accepted =
        "Лицом, управомоченным на получение груза, при указанных обстоятельствах принят от перевозчика груз с указанными характеристиками";
    public const string Title3Refused =
        "Лицом, управомоченным на получение груза, при указанных обстоятельствах отказано в принятии от перевозчика груза с указанными характеристиками";

    public const string Title4Prefix = "ON_TRNACLPVYN";
    public const string Title4Knd = "1110342";
    public const string Title4Name = "Транспортная накладная, информация перевозчика о выдаче груза грузополучателю";
    public const string Title4Operation =
        "Груз с указанными характеристиками сдан водителем, уполномоченным перевозчиком на перевозку груза, лицу, управомоченному на получение груза";

    /// <summary>
    /// Written as КодСтр in every address element that AddressInfo and Participant produce.
    /// </summary>
    private const string Russia = "643";
    /// <summary>
    /// A fixed offset with no daylight-saving rules. It is applied through ToOffset to creation
    /// times, to the date in file names and to every DateTime stamp.
    /// </summary>
    private static readonly TimeSpan Moscow = TimeSpan.FromHours(3);

    /// <summary>
    /// On .NET Core only a few encodings are built in, so GetEncoding(1251) needs this provider.
    /// The static constructor runs once before any static member is used, Windows1251 included.
    /// </summary>
    static FnsEtrnTitleBuilder()
    {
        // Windows-1251 (первичка и ЭТрН — этой кодировкой).
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Resolved on each access. Passing it in XmlWriterSettings makes the writer both declare
    /// windows-1251 and encode the bytes with it.
    /// </summary>
    public static Encoding Windows1251 => Encoding.GetEncoding(1251);

    public string FormatVersion => Version;

    /// <summary>
    /// The name is the prefix, then the carrier, consignee and shipper participant ids, a literal
    /// 0, the creation date in Moscow time as yyyyMMdd, and the GUID in D format. A null carrier or
    /// a null id leaves an empty segment, because interpolating null gives "". A null Consignee or
    /// Shipper throws NullReferenceException.
    /// </summary>
    public static string Title1FileName(EtrnDraft draft, Guid fileGuid, DateTimeOffset createdAt) =>
        $"{Title1Prefix}_{draft.Carrier?.ParticipantId}_{draft.Consignee!.ParticipantId}_" +
        $"{draft.Shipper!.ParticipantId}_0_{createdAt.ToOffset(Moscow):yyyyMMdd}_{fileGuid:D}";

    /// <summary>
    /// Validates everything first, then writes the title in one pass. The vehicle parameters come
    /// from the profile's fleet entry, matched by the draft vehicle's FleetId.
    /// </summary>
    public EtrnTitleFile BuildTitle1(EtrnDraft draft, EtrnTitle1Context context)
    {
        var profile = context.Profile;
        var vehicle = profile.VehicleFor(draft.Vehicle.FleetId);

        // Готовность за раз — всем, чего не хватает
        var missing = draft.MissingForTitle1().ToList();
        if (string.IsNullOrWhiteSpace(profile.ContactPhone))
            missing.Add("контактный телефон грузоотправителя (Настройка → ЭТрН)");
        // The code is trimmed before its length is checked, so a two-character code with
        // surrounding spaces passes. The trimmed value is what gets written to ВидТар.
        if (string.IsNullOrWhiteSpace(profile.PackageKindCode) || profile.PackageKindCode.Trim().Length != 2)
            missing.Add("вид тары — код из 2 знаков (Настройка → ЭТрН)");
        if (vehicle.CapacityTonnes is null)
            missing.Add($"грузоподъёмность ТС {draft.Vehicle.Plate}");
        if (vehicle.VolumeM3 is null)
            missing.Add($"вместимость ТС {draft.Vehicle.Plate}");
        // Either field is enough, because Марка below falls back from the fleet brand to the draft
        // vehicle description.
        if (string.IsNullOrWhiteSpace(vehicle.Brand) && string.IsNullOrWhiteSpace(draft.Vehicle.Description))
            missing.Add($"марка ТС {draft.Vehicle.Plate}");
        if (string.IsNullOrWhiteSpace(context.Signer.FullName)) missing.Add("подписант");
        // Items are joined with "; " and the message ends with a period. The error code is
        // etrn.title1_incomplete.
        if (missing.Count > 0)
            throw new DomainException("etrn.title1_incomplete",
                "Титул 1 не может быть сформирован, не хватает: " + string.Join("; ", missing) + ".");

        var fileName = Title1FileName(draft, context.FileGuid, context.CreatedAt);
        // Creation time in UTC+3, used for ДатИнфГО and ВрИнфГО.
        var created = context.CreatedAt.ToOffset(Moscow);
        // номер/дата заказа — из приложенного документа; без документа — накладной
        var order = draft.Documents.FirstOrDefault(d =>
                        d.Kind.EndsWith("order", StringComparison.OrdinalIgnoreCase) && d.Number is not null)
                    ?? draft.Documents.FirstOrDefault(d => d.Number is not null);
        // Value throws InvalidOperationException if any cargo line has no package count. The sum
        // is written later as КолМестПрием.
        var packageCount = draft.Cargo.Sum(c => c.PackageCount!.Value);

        using var stream = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = Windows1251, Indent = true };
        // The writer is disposed at the end of this block, which flushes its buffered output into
        // the stream before ToArray reads it at the end of the method.
        using (var xml = XmlWriter.Create(stream, settings))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("Файл");
            // The same fileName is returned in EtrnTitleFile, so the file name and ИдФайл always
            // match.
            xml.WriteAttributeString("ИдФайл", fileName);
            xml.WriteAttributeString("ВерсПрог", Cut(context.ProgramVersion, 40));
            xml.WriteAttributeString("ВерсФорм", Version);

            xml.WriteStartElement("Документ");
            xml.WriteAttributeString("КНД", Title1Knd);
            xml.WriteAttributeString("ПоФактХЖ", Title1Name);
            xml.WriteAttributeString("ДатИнфГО", Date(created));
            xml.WriteAttributeString("ВрИнфГО", created.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            xml.WriteAttributeString("НаимЭкСубСост", Cut(draft.Shipper.Name, 1000));

            xml.WriteStartElement("СодИнфГО");
            xml.WriteAttributeString("СодОпер", Title1Operation);
            xml.WriteAttributeString("НомерТрН", Cut(draft.Number, 1000));
            xml.WriteAttributeString("ДатаТрН", Date(draft.Date));
            // Falls back to the draft's shipment number and date when no numbered document was
            // found.
            xml.WriteAttributeString("НомЗак", Cut(order?.Number ?? draft.ShipmentNumber, 1000));
            xml.WriteAttributeString("ДатаЗак", Date(order?.Date ?? draft.Date));

            // Грузоотправитель
            xml.WriteStartElement("СвГО");
            xml.WriteAttributeString("ГОЭксп", "0");
            // The shipper's contact is the profile phone. The consignee and carrier instead get
            // CounterpartyContactFallback.
            Participant(xml, "РекИдентГО", draft.Shipper, profile.ContactPhone);
            xml.WriteEndElement();

            // Грузополучатель и адрес доставки груза
            xml.WriteStartElement("СвГП");
            Participant(xml, "РекИдентГП", draft.Consignee, profile.CounterpartyContactFallback);
            xml.WriteStartElement("АдресДостГр");
            AddressInfo(xml, draft.UnloadingPoint);
            xml.WriteEndElement();
            xml.WriteEndElement();

            // Сведения о грузе
            xml.WriteStartElement("СвГруз");
            // Writes one ОпГруз per cargo line. Cargo state, packing method and package kind come
            // from the profile, so every line gets the same values.
            foreach (var line in draft.Cargo)
            {
                xml.WriteStartElement("ОпГруз");
                xml.WriteAttributeString("НаимГруз", Cut(line.Name, 1000));
                xml.WriteAttributeString("СостГруз", Cut(profile.CargoState, 1000));
                xml.WriteAttributeString("СпУпак", Cut(profile.PackingMethod, 1000));
                xml.WriteAttributeString("ВидТар", profile.PackageKindCode.Trim());
                // Объем appears only when the line has a volume. Dec rounds it to 3 decimals.
                if (line.VolumeM3 is { } volume)
                    xml.WriteAttributeString("Объем", Dec(volume, 3));
                xml.WriteAttributeString("КолМестГр", line.PackageCount!.Value.ToString(CultureInfo.InvariantCulture));
                // For example, Quantity 12.5, Unit "box", MarkedUnits 3 and SourceOrderNumber "A1"
                // give "12.5 box, маркированных единиц: 3, заказ A1". Either suffix is dropped
                // when its value is absent or zero, and the result is cut to 1000 characters.
                xml.WriteAttributeString("ДрОГруз", Cut(
                    $"{Num(line.Quantity)} {line.Unit}" +
                    (line.MarkedUnits > 0 ? $", маркированных единиц: {line.MarkedUnits}" : "") +
                    (line.SourceOrderNumber is null ? "" : $", заказ {line.SourceOrderNumber}"), 1000));
                // Lines without a GTIN get a fixed "no marking" phrase. Lines with one get "GTIN "
                // followed by the code.
                xml.WriteElementString("Марк", line.Gtin is null ? "Без маркировки" : "GTIN " + line.Gtin);
                xml.WriteStartElement("ПлМасГруз");
                // Net mass is optional. Gross mass is required, and Value throws if it is null.
                if (line.NetWeightKg is { } net) xml.WriteAttributeString("МасНетЗнач", Dec(net, 3));
                xml.WriteAttributeString("МасБрутЗнач", Dec(line.GrossWeightKg!.Value, 3));
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            xml.WriteEndElement();

            // Сопроводительные документы
            var docs = draft.Documents.Where(d => d.Number is not null).ToList();
            if (docs.Count > 0)
            {
                xml.WriteStartElement("СопрДок");
                foreach (var d in docs)
                {
                    xml.WriteStartElement("ДокКТрН");
                    // DocumentName maps known kind suffixes to a readable title. Any other kind is
                    // written as it stands.
                    xml.WriteAttributeString("НаимДок", Cut(DocumentName(d.Kind), 255));
                    xml.WriteAttributeString("НомерДок", Cut(d.Number, 255));
                    if (d.Date is { } docDate) xml.WriteAttributeString("ДатаДок", Date(docDate));
                    IdentifyingRequisite(xml, "ИдРекСост", draft.Shipper);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }

            // Заказчик / переадресация — по умолчанию грузоотправитель
            xml.WriteStartElement("УказГО");
            xml.WriteAttributeString("УкНормПрвз", Cut(profile.CarriageInstructions, 2000));
            xml.WriteStartElement("СвПА");
            xml.WriteAttributeString("ЛицоПА", "Грузоотправитель");
            xml.WriteAttributeString("СпосПерУкПА",
                "Электронное уведомление перевозчика о переадресовке");
            xml.WriteStartElement("КонтПА");
            xml.WriteElementString("Тлф", Cut(profile.ContactPhone, 255));
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();

            // Перевозчик
            Participant(xml, "СвПер", draft.Carrier!, profile.CounterpartyContactFallback);

            // Водитель и транспорт
            var driver = draft.Driver!;
            xml.WriteStartElement("СвВодит");
            // Spaces are removed from the licence number before it is cut to 20 characters. НомВУ
            // is omitted when the number is blank.
            if (!string.IsNullOrWhiteSpace(driver.LicenseNumber))
                xml.WriteAttributeString("НомВУ", Cut(driver.LicenseNumber.Replace(" ", ""), 20));
            xml.WriteElementString("Тлф", Cut(driver.Phone, 20));
            FullName(xml, "ФИО", driver.Name);
            xml.WriteEndElement();

            xml.WriteStartElement("СвТС");
            xml.WriteStartElement("ТС");
            // Plate drops whitespace and hyphens and upper-cases the rest, so "а 123 бв-77"
            // becomes "А123БВ77". The result is then cut to 9 characters.
            xml.WriteAttributeString("РегНомер", Cut(Plate(draft.Vehicle.Plate), 9));
            xml.WriteAttributeString("ТипВлад", vehicle.Ownership);
            xml.WriteStartElement("ПарТС");
            xml.WriteAttributeString("Тип", Cut(vehicle.Type, 1000));
            xml.WriteAttributeString("Марка", Cut(
                string.IsNullOrWhiteSpace(vehicle.Brand) ? draft.Vehicle.Description : vehicle.Brand, 1000));
            // Value here cannot throw, because the checks above reject a missing capacity or
            // volume before any XML is written. Both values are rounded to 2 decimals.
            xml.WriteAttributeString("Грузопод", Dec(vehicle.CapacityTonnes!.Value, 2));
            xml.WriteAttributeString("Вместим", Dec(vehicle.VolumeM3!.Value, 2));
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndElement();

            // Время погрузки
            var loading = DateTime(draft.LoadedAt);
            xml.WriteStartElement("СвПогруз");
            xml.WriteAttributeString("ЗаявПогр", loading);
            xml.WriteAttributeString("НалКоорТочВрЗаяв", "0");
            xml.WriteAttributeString("ФДатВрПриб", loading);
            xml.WriteAttributeString("НалКоорТочВрФПогр", "0");
            xml.WriteAttributeString("ФДатВрУбыт", loading);
            xml.WriteAttributeString("НалКоорТочВрФУбыт", "0");
            // Total gross mass is rounded to 3 decimals and followed by " кг". Value throws if the
            // draft has no total.
            xml.WriteAttributeString("МасБрутОтгр", Dec(draft.TotalGrossWeightKg!.Value, 3) + " кг");
            xml.WriteAttributeString("МетОпрМасс", profile.WeightMethod);
            xml.WriteAttributeString("КолМестПрием", packageCount.ToString(CultureInfo.InvariantCulture));
            xml.WriteStartElement("ФАдресПогр");
            AddressInfo(xml, draft.LoadingPoint);
            xml.WriteEndElement();
            xml.WriteStartElement("СвЛицПогрГр");
            // The loader and the infrastructure owner are both written as the shipper, each
            // identified only by the shipper's INN.
            xml.WriteAttributeString("СовпГОП", "1");
            IdentifyingRequisite(xml, "ИдентРекГО", draft.Shipper);
            xml.WriteEndElement();
            xml.WriteStartElement("ВладИнфр");
            xml.WriteAttributeString("СовпГОВ", "1");
            IdentifyingRequisite(xml, "ИдентРекГО", draft.Shipper);
            xml.WriteEndElement();
            xml.WriteEndElement();

            // Документ is closed before Подписант, so in title 1 the signer sits directly under
            // Файл. Titles 2–4 instead write it inside Документ.
            xml.WriteEndElement(); // Документ

            xml.WriteStartElement("Подписант");
            xml.WriteAttributeString("СтатПодп", profile.SignerStatus);
            if (!string.IsNullOrWhiteSpace(context.Signer.Position))
                xml.WriteAttributeString("Должн", Cut(context.Signer.Position, 128));
            FullName(xml, "ФИО", context.Signer.FullName);
            xml.WriteEndElement();

            xml.WriteEndElement(); // Файл
            xml.WriteEndDocument();
        }

        // The writer has been disposed by this point, so the array holds the complete document.
        return new EtrnTitleFile(fileName, stream.ToArray(), Version);
    }

    // =====================================================================
    // Титулы 2–4: приём груза перевозчиком → приёмка грузополучателем → выдача.
    // Каждый титул ссылается на файл и подпись предыдущего.
    // =====================================================================

    public static string FollowUpFileName(
        EtrnTitleKind kind, EtrnDraft draft, Guid fileGuid, DateTimeOffset createdAt)
    {
        // The order of participant ids depends on the title. T2 and T4 use consignee, shipper,
        // carrier, and T3 uses carrier, shipper, consignee. Any other kind throws
        // etrn.title_unknown. The tail after the ids has the same format as in Title1FileName.
        var (prefix, a, b, c) = kind switch
        {
            EtrnTitleKind.T2 => (Title2Prefix, draft.Consignee.ParticipantId,
                draft.Shipper.ParticipantId, draft.Carrier?.ParticipantId),
            EtrnTitleKind.T3 => (Title3Prefix, draft.Carrier?.ParticipantId,
                draft.Shipper.ParticipantId, draft.Consignee.ParticipantId),
            EtrnTitleKind.T4 => (Title4Prefix, draft.Consignee.ParticipantId,
                draft.Shipper.ParticipantId, draft.Carrier?.ParticipantId),
            _ => throw new DomainException("etrn.title_unknown", $"No follow-up title {kind}."),
        };
        return $"{prefix}_{a}_{b}_{c}_0_{createdAt.ToOffset(Moscow):yyyyMMdd}_{fileGuid:D}";
    }

    /// <summary>
    /// Checks that the waybill UID, the previous title reference, all three participant ids and the
    /// signer are present, then writes the carrier's acceptance title.
    /// </summary>
    public EtrnTitleFile BuildTitle2(EtrnDraft draft, EtrnFollowUpContext context)
    {
        var missing = FollowUpMissing(draft, context, needCarrier: true);
        if (missing.Count > 0)
            throw new DomainException("etrn.title2_incomplete",
                "Титул 2 не может быть сформирован, не хватает: " + string.Join("; ", missing) + ".");
        var fileName = FollowUpFileName(EtrnTitleKind.T2, draft, context.FileGuid, context.CreatedAt);
        var created = context.CreatedAt.ToOffset(Moscow);
        // Write emits the XML declaration and the Файл root with its attributes. This callback
        // writes only Документ and, inside it, Подписант.
        return Write(fileName, context, xml =>
        {
            xml.WriteStartElement("Документ");
            xml.WriteAttributeString("КНД", Title2Knd);
            xml.WriteAttributeString("ПоФактХЖ", Title2Name);
            xml.WriteAttributeString("ДатИнфПрвПрием", Date(created));
            xml.WriteAttributeString("ВрИнфПрвПрием", Time(created));
            // Links this title to the previous one by its file id, date, time and signature, under
            // title-specific element and attribute names.
            Reference(xml, "ИдИнфГО", "ИдФайлИнфГО", "ДатФайлИнфГО", "ВрФайлИнфГО", context.Previous);
            xml.WriteStartElement("СодИнфПрвПрием");
            xml.WriteAttributeString("УИД_ТрН", Cut(context.WaybillUid, 1000));
            xml.WriteAttributeString("СодОпер", Title2Operation);
            // The remarks element is written only when remarks are non-blank. The text is trimmed
            // and cut to 10000 characters.
            if (!string.IsNullOrWhiteSpace(context.Remarks))
            {
                xml.WriteStartElement("ЗамПрвПрием");
                xml.WriteAttributeString("ЗамСостГруз", Cut(context.Remarks.Trim(), 10000));
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            Signer(xml, context);
            xml.WriteEndElement();
        });
    }

    /// <summary>
    /// Writes either an acceptance or a refusal by the consignee, depending on
    /// received.RefusalReason.
    /// </summary>
    public EtrnTitleFile BuildTitle3(EtrnDraft draft, EtrnFollowUpContext context, EtrnReceivedCargo received)
    {
        var missing = FollowUpMissing(draft, context, needCarrier: true);
        if (string.IsNullOrWhiteSpace(draft.Consignee.ParticipantId))
            missing.Add("идентификатор участника ЭПД грузополучателя");
        // A non-blank refusal reason switches to refusal mode. The checks on places, weight and
        // address are then skipped, because none of those values are written.
        var refused = !string.IsNullOrWhiteSpace(received.RefusalReason);
        if (!refused)
        {
            // Количество принятых мест — от 1 до 9999, масса брутто — больше нуля.
            if (received.Places is < 1 or > 9999) missing.Add("количество принятых грузовых мест (1–9999)");
            if (received.GrossKg <= 0) missing.Add("масса брутто принятого груза");
            if (string.IsNullOrWhiteSpace(received.UnloadingAddress)) missing.Add("адрес выгрузки");
        }
        if (missing.Count > 0)
            throw new DomainException("etrn.title3_incomplete",
                "Титул 3 не может быть сформирован, не хватает: " + string.Join("; ", missing) + ".");
        var fileName = FollowUpFileName(EtrnTitleKind.T3, draft, context.FileGuid, context.CreatedAt);
        var created = context.CreatedAt.ToOffset(Moscow);
        return Write(fileName, context, xml =>
        {
            xml.WriteStartElement("Документ");
            xml.WriteAttributeString("КНД", Title3Knd);
            xml.WriteAttributeString("ПоФактХЖ", Title3Name);
            xml.WriteAttributeString("ДатИнфГП", Date(created));
            xml.WriteAttributeString("ВрИнфГП", Time(created));
            xml.WriteAttributeString("НаимЭконСубСост", Cut(draft.Consignee.Name, 1000));
            Reference(xml, "ИдИнфПрвПрием", "ИдФайлИнфПрвПрием", "ДатФайлПрвПрием", "ВрФайлПрвПрием", context.Previous);
            xml.WriteStartElement("СодИнфГП");
            xml.WriteAttributeString("УИД_ТрН", Cut(context.WaybillUid, 1000));
            // A refusal writes only the refusal text and the trimmed reason, cut to 2000
            // characters. No ПриемГрузГП element is produced.
            if (refused)
            {
                xml.WriteAttributeString("СодОпОтк", Title3Refused);
                xml.WriteAttributeString("ПричОтк", Cut(received.RefusalReason!.Trim(), 2000));
            }
            else
            {
                xml.WriteAttributeString("СодОпПр", Title3Accepted);
                xml.WriteStartElement("ПриемГрузГП");
                // All three timestamps go through DateTime, which converts them to UTC+3 and
                // appends "+03:00".
                xml.WriteAttributeString("ФДатВрПриб", DateTime(received.ArrivedAt));
                xml.WriteAttributeString("НалКоорТочВрФПр", "0");
                xml.WriteAttributeString("ФДатВрУбыт", DateTime(received.DepartedAt));
                xml.WriteAttributeString("НалКоорТочВрФУб", "0");
                xml.WriteAttributeString("ЗаявДатВрПриб", DateTime(received.DeclaredArrival));
                xml.WriteAttributeString("НалКоорТочВрЗПр", "0");
                xml.WriteAttributeString("МетОпрМасс", context.Profile.WeightMethod);
                // Places is already known to be in 1–9999 here, so it is written without capping.
                xml.WriteAttributeString("КолМестПриемЧ", received.Places.ToString(CultureInfo.InvariantCulture));
                xml.WriteAttributeString("ОбщСвСост", Cut(received.Condition, 10000));
                xml.WriteAttributeString("МасБрутЗначПрием", Dec(received.GrossKg, 3));
                if (received.NetKg is { } net) xml.WriteAttributeString("МасНетЗначПрием", Dec(net, 3));
                if (received.VolumeM3 is { } volume) xml.WriteAttributeString("Объем", Dec(volume, 3));
                xml.WriteStartElement("АдрВыгруз");
                // The null-forgiving operator relies on the blank-address check above, which runs
                // whenever the title is not a refusal.
                AddressInfo(xml, received.UnloadingAddress!);
                xml.WriteEndElement();
                // Построчная приёмка (только реально принятые строки)
                foreach (var line in received.Lines.Where(l => l.Places > 0))
                {
                    xml.WriteStartElement("СвПринПоНаим");
                    xml.WriteAttributeString("НаимГруз", Cut(line.Name, 1000));
                    xml.WriteAttributeString("СостГруз", Cut(line.Condition, 10000));
                    if (line.VolumeM3 is { } v) xml.WriteAttributeString("Объем", Dec(v, 3));
                    // Line counts are not validated up front, so they are capped here instead. For
                    // example, 12000 is written as 9999.
                    xml.WriteAttributeString("КолМест", Math.Min(line.Places, 9999).ToString(CultureInfo.InvariantCulture));
                    // Each mark becomes its own ПерМарк element, in the order given.
                    foreach (var mark in line.Marks)
                        xml.WriteElementString("ПерМарк", Cut(mark, 1000));
                    // МасГруз is written only when the line's gross mass is known. A net mass
                    // without a gross mass is dropped.
                    if (line.GrossKg is { } gross)
                    {
                        xml.WriteStartElement("МасГруз");
                        if (line.NetKg is { } lnet) xml.WriteAttributeString("МасНетЗнач", Dec(lnet, 3));
                        xml.WriteAttributeString("МасБрутЗнач", Dec(gross, 3));
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement(); // ПриемГрузГП
            }
            xml.WriteEndElement(); // СодИнфГП
            Signer(xml, context);
            xml.WriteEndElement();
        });
    }

    /// <summary>
    /// Uses the same prerequisites as title 2 and writes the carrier's hand-over to the consignee.
    /// </summary>
    public EtrnTitleFile BuildTitle4(EtrnDraft draft, EtrnFollowUpContext context)
    {
        var missing = FollowUpMissing(draft, context, needCarrier: true);
        if (missing.Count > 0)
            throw new DomainException("etrn.title4_incomplete",
                "Титул 4 не может быть сформирован, не хватает: " + string.Join("; ", missing) + ".");
        var fileName = FollowUpFileName(EtrnTitleKind.T4, draft, context.FileGuid, context.CreatedAt);
        var created = context.CreatedAt.ToOffset(Moscow);
        return Write(fileName, context, xml =>
        {
            xml.WriteStartElement("Документ");
            xml.WriteAttributeString("КНД", Title4Knd);
            xml.WriteAttributeString("ПоФактХЖ", Title4Name);
            xml.WriteAttributeString("ДатИнфПрвВыд", Date(created));
            xml.WriteAttributeString("ВрИнфПрвВыд", Time(created));
            // References the previous title under the ИдИнфГП names, with its signature.
            Reference(xml, "ИдИнфГП", "ИдФайлИнфГП", "ДатФайлИнфГП", "ВрФайлИнфГП", context.Previous);
            xml.WriteStartElement("СодПрвВыд");
            xml.WriteAttributeString("УИД_ТрН", Cut(context.WaybillUid, 1000));
            xml.WriteAttributeString("СодОпер", Title4Operation);
            if (!string.IsNullOrWhiteSpace(context.Remarks))
            {
                xml.WriteStartElement("ЗамПрвВыд");
                xml.WriteAttributeString("ЗамСостГруз", Cut(context.Remarks.Trim(), 10000));
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
            Signer(xml, context);
            xml.WriteEndElement();
        });
    }

    /// <summary>
    /// Returns a new mutable list so that callers can append their own title-specific items. When
    /// needCarrier is false, the carrier id check is skipped.
    /// </summary>
    private static List<string> FollowUpMissing(
        EtrnDraft draft, EtrnFollowUpContext context, bool needCarrier)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(context.WaybillUid))
            missing.Add("УИД ТрН (от ГИС ЭПД через оператора)");
        // Both the file id and the signature are required, because Reference writes them and the
        // signature is embedded uncut as ЭП.
        if (string.IsNullOrWhiteSpace(context.Previous.FileId)
            || string.IsNullOrWhiteSpace(context.Previous.SignatureBase64))
            missing.Add("файл и подпись предыдущего титула");
        if (string.IsNullOrWhiteSpace(draft.Shipper.ParticipantId))
            missing.Add("идентификатор участника ЭПД грузоотправителя");
        if (string.IsNullOrWhiteSpace(draft.Consignee.ParticipantId))
            missing.Add("идентификатор участника ЭПД грузополучателя");
        if (needCarrier && string.IsNullOrWhiteSpace(draft.Carrier?.ParticipantId))
            missing.Add("идентификатор участника ЭПД перевозчика");
        if (string.IsNullOrWhiteSpace(context.Signer.FullName)) missing.Add("подписант");
        return missing;
    }

    /// <summary>
    /// Shared envelope for the follow-up titles. The callback runs between the root attributes and
    /// the closing of Файл. The writer is disposed before ToArray, so the returned bytes are
    /// complete.
    /// </summary>
    private static EtrnTitleFile Write(string fileName, EtrnFollowUpContext context, Action<XmlWriter> document)
    {
        using var stream = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = Windows1251, Indent = true };
        using (var xml = XmlWriter.Create(stream, settings))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("Файл");
            xml.WriteAttributeString("ИдФайл", fileName);
            xml.WriteAttributeString("ВерсПрог", Cut(context.ProgramVersion, 40));
            xml.WriteAttributeString("ВерсФорм", Version);
            document(xml);
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }
        return new EtrnTitleFile(fileName, stream.ToArray(), Version);
    }

    /// <summary>
    /// Element and attribute names are passed in because each title names its reference
    /// differently. Date and time are written exactly as stored, without reformatting, while the
    /// file id is cut to 255 characters.
    /// </summary>
    private static void Reference(
        XmlWriter xml, string element, string idAttr, string dateAttr, string timeAttr,
        EtrnTitleReference previous)
    {
        xml.WriteStartElement(element);
        xml.WriteAttributeString(idAttr, Cut(previous.FileId, 255));
        xml.WriteAttributeString(dateAttr, previous.Date);
        xml.WriteAttributeString(timeAttr, previous.Time);
        xml.WriteAttributeString("ЭП", previous.SignatureBase64);
        xml.WriteEndElement();
    }

    /// <summary>
    /// The signer status comes from the profile. Должн is omitted when the position is blank and is
    /// otherwise cut to 128 characters.
    /// </summary>
    private static void Signer(XmlWriter xml, EtrnFollowUpContext context)
    {
        xml.WriteStartElement("Подписант");
        xml.WriteAttributeString("СтатПодп", context.Profile.SignerStatus);
        if (!string.IsNullOrWhiteSpace(context.Signer.Position))
            xml.WriteAttributeString("Должн", Cut(context.Signer.Position, 128));
        FullName(xml, "ФИО", context.Signer.FullName);
        xml.WriteEndElement();
    }

    /// <summary>
    /// Formats the value without converting it, so callers pass a time already moved to UTC+3.
    /// </summary>
    private static string Time(DateTimeOffset d) => d.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes identification, an optional address and a contact phone for one party under the given
    /// element name.
    /// </summary>
    private static void Participant(XmlWriter xml, string element, EtrnParty party, string phone)
    {
        xml.WriteStartElement(element);
        xml.WriteStartElement("ИдСв");
        var inn = party.Inn.Trim();
        // A trimmed INN of exactly 12 characters selects the СвИП branch, where the name (with any
        // "ИП " prefix removed) is split into a full name. Any other length is written as an
        // organisation, with name, INN and KPP if present.
        if (inn.Length == 12)
        {
            xml.WriteStartElement("СвИП");
            xml.WriteAttributeString("ИННФЛ", inn);
            FullName(xml, "ФИО", StripIp(party.Name));
            xml.WriteEndElement();
        }
        else
        {
            xml.WriteStartElement("СвЮЛУч");
            xml.WriteAttributeString("НаимОрг", Cut(party.Name, 1000));
            xml.WriteAttributeString("ИННЮЛ", inn);
            if (!string.IsNullOrWhiteSpace(party.Kpp))
                xml.WriteAttributeString("КПП", party.Kpp.Trim());
            xml.WriteEndElement();
        }
        xml.WriteEndElement();
        // The address block is omitted when the party has no address. When present, it carries the
        // country code and the address text cut to 1000 characters.
        if (!string.IsNullOrWhiteSpace(party.Address))
        {
            xml.WriteStartElement("Адрес");
            xml.WriteStartElement("АдрИнф");
            xml.WriteAttributeString("КодСтр", Russia);
            xml.WriteAttributeString("АдрТекст", Cut(party.Address, 1000));
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        xml.WriteStartElement("Контакт");
        xml.WriteElementString("Тлф", Cut(phone, 255));
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>
    /// Uses the same 12-character INN rule as Participant, but writes the INN as element text, not
    /// as an attribute.
    /// </summary>
    private static void IdentifyingRequisite(XmlWriter xml, string element, EtrnParty party)
    {
        var inn = party.Inn.Trim();
        xml.WriteStartElement(element);
        xml.WriteElementString(inn.Length == 12 ? "ИННФЛ" : "ИННЮЛ", inn);
        xml.WriteEndElement();
    }

    /// <summary>
    /// Writes one АдресИнф with the fixed country code and free-text address, cut to 1000
    /// characters. Callers open and close the surrounding element themselves.
    /// </summary>
    private static void AddressInfo(XmlWriter xml, string text)
    {
        xml.WriteStartElement("АдресИнф");
        xml.WriteAttributeString("КодСтр", Russia);
        xml.WriteAttributeString("АдрТекст", Cut(text, 1000));
        xml.WriteEndElement();
    }

    /// <summary>
    /// Splits on spaces, ignoring empty entries. "A B C D" gives Фамилия A, Имя B and Отчество "C
    /// D". A single word gives Имя "-" and no Отчество. A blank name leaves no parts, so Фамилия is
    /// the original string and Имя is "-".
    /// </summary>
    private static void FullName(XmlWriter xml, string element, string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        xml.WriteStartElement(element);
        xml.WriteAttributeString("Фамилия", Cut(parts.ElementAtOrDefault(0) ?? name, 60));
        xml.WriteAttributeString("Имя", Cut(parts.ElementAtOrDefault(1) ?? "-", 60));
        if (parts.Length > 2) xml.WriteAttributeString("Отчество", Cut(string.Join(' ', parts.Skip(2)), 60));
        xml.WriteEndElement();
    }

    /// <summary>
    /// Case-insensitive. It removes only the three-character prefix, so "ИП A B" becomes "A B".
    /// Names without the prefix are returned untouched.
    /// </summary>
    private static string StripIp(string name) =>
        name.StartsWith("ИП ", StringComparison.OrdinalIgnoreCase) ? name[3..] : name;

    /// <summary>
    /// Matching is on the lower-cased suffix, checked in this order. Any unmatched kind is returned
    /// in its original casing.
    /// </summary>
    private static string DocumentName(string kind)
    {
        var k = kind.ToLowerInvariant();
        if (k.EndsWith("realization")) return "Универсальный передаточный документ";
        if (k.EndsWith("route_sheet")) return "Маршрутный лист";
        if (k.EndsWith("order")) return "Заказ покупателя";
        return kind;
    }

    /// <summary>
    /// Removes every whitespace character and hyphen, then upper-cases with invariant rules, which
    /// also upper-cases Cyrillic letters.
    /// </summary>
    internal static string Plate(string plate) =>
        new string(plate.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

    private static string Date(DateTimeOffset d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    private static string Date(DateOnly d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts to UTC+3 first, so the literal "+03:00" suffix is true for any input offset.
    /// </summary>
    private static string DateTime(DateTimeOffset d) =>
        d.ToOffset(Moscow).ToString("dd.MM.yyyy'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+03:00";
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 0.125 at 2 decimals becomes 0.12. The
    /// "0.###" format then drops trailing zeros, so 5.000 becomes "5".
    /// </summary>
    private static string Dec(decimal d, int decimals) =>
        Math.Round(d, decimals).ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Not rounded first. The format shows at most 3 decimals and drops trailing zeros, so 12.500
    /// becomes "12.5".
    /// </summary>
    private static string Num(decimal d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Truncates by UTF-16 character count. For example, a 10-character value with max 9 keeps its
    /// first 9 characters.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
