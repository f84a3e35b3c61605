using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Immutable snapshot of everything needed to produce an ЭТрН for a shipment stop. Optional <see cref="GroupKey"/> and
/// <see cref="StopSequences"/> let one document cover several stops of the same group; when they are absent the draft
/// covers the single stop <see cref="StopSequence"/>.
/// <para><see cref="Number"/> is the ЭТрН номер.</para>
/// </summary>
public sealed record EtrnDraft
{
    public EtrnDraft(
        Guid shipmentId,
        string shipmentNumber,
        int stopSequence,
        string number,
        DateOnly date,
        EtrnParty shipper,
        EtrnParty consignee,
        EtrnParty carrier,
        EtrnVehicle vehicle,
        EtrnDriver driver,
        string loadingPoint,
        string unloadingPoint,
        DateTimeOffset loadedAt,
        IReadOnlyList<EtrnCargoLine> cargo,
        IReadOnlyList<EtrnSupportingDocument> documents,
        string factsSha256,
        string? groupKey = null,
        IReadOnlyList<int>? stopSequences = null)
    {
        ShipmentId = shipmentId;
        ShipmentNumber = shipmentNumber;
        StopSequence = stopSequence;
        Number = number;
        Date = date;
        Shipper = shipper;
        Consignee = consignee;
        Carrier = carrier;
        Vehicle = vehicle;
        Driver = driver;
        LoadingPoint = loadingPoint;
        UnloadingPoint = unloadingPoint;
        LoadedAt = loadedAt;
        // Copying the caller's lists means later changes to them cannot alter this snapshot or its
        // ContentSha256.
        Cargo = Array.AsReadOnly(cargo.ToArray());
        Documents = Array.AsReadOnly(documents.ToArray());
        FactsSha256 = factsSha256;
        GroupKey = groupKey;
        // A null stays null, so the field is left out of the JSON and Stops falls back to
        // StopSequence.
        StopSequences = stopSequences is null ? null : Array.AsReadOnly(stopSequences.ToArray());
    }

    public Guid ShipmentId { get; }

    public string ShipmentNumber { get; }

    public int StopSequence { get; }

    public string Number { get; }

    public DateOnly Date { get; }

    public EtrnParty Shipper { get; }

    public EtrnParty Consignee { get; }

    public EtrnParty Carrier { get; }

    public EtrnVehicle Vehicle { get; }

    public EtrnDriver Driver { get; }

    public string LoadingPoint { get; }

    public string UnloadingPoint { get; }

    public DateTimeOffset LoadedAt { get; }

    public IReadOnlyList<EtrnCargoLine> Cargo { get; }

    public IReadOnlyList<EtrnSupportingDocument> Documents { get; }

    public string FactsSha256 { get; }

    /// <summary>
    /// Omitting nulls keeps the JSON, and so the hash, of a single-stop draft free of the grouping
    /// fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GroupKey { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? StopSequences { get; }

    internal static readonly JsonSerializerOptions CanonicalJson = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Grouping key: <see cref="GroupKey"/> when set, otherwise "s{StopSequence}".
    /// </summary>
    [JsonIgnore]
    public string EffectiveGroupKey => GroupKey ?? $"s{StopSequence}";

    /// <summary>
    /// Stops carried by the document: <see cref="StopSequences"/> when set, otherwise just <see cref="StopSequence"/>.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<int> Stops => StopSequences ?? [StopSequence];

    /// <summary>
    /// Total gross weight in kilograms. Undefined unless every cargo line carries an explicit gross weight — never a
    /// silently filled-in sum.
    /// </summary>
    [JsonIgnore]
    public decimal? TotalGrossWeightKg =>
        Cargo.All(c => c.GrossWeightKg is not null) ? Cargo.Sum(c => c.GrossWeightKg!.Value) : null;

    /// <summary>
    /// Data needed to draft a ЭТрН that were not provided. The vehicle is not checked here.
    /// </summary>
    public IReadOnlyList<string> MissingForTitle1()
    {
        // An empty list means nothing is missing. Messages come out in check order. With no cargo
        // lines the gross total is 0, so neither cargo check reports anything.
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(Shipper.Inn)) missing.Add("ИНН грузоотправителя");
        if (string.IsNullOrWhiteSpace(Consignee.Inn)) missing.Add($"ИНН грузополучателя «{Consignee.Name}»");
        // The property is non-nullable, but FromJson can still produce null here.
        if (Carrier is null) missing.Add("перевозчик");
        else if (string.IsNullOrWhiteSpace(Carrier.Inn)) missing.Add("ИНН перевозчика");
        if (Driver is null) missing.Add("водитель");
        else if (string.IsNullOrWhiteSpace(Driver.Phone)) missing.Add("телефон водителя");
        if (string.IsNullOrWhiteSpace(Shipper.ParticipantId)) missing.Add("идентификатор участника ЭПД грузоотправителя");
        if (string.IsNullOrWhiteSpace(Consignee.ParticipantId)) missing.Add($"идентификатор участника ЭПД грузополучателя «{Consignee.Name}»");
        // Only checked when a carrier exists, so a missing carrier is reported once.
        if (Carrier is not null && string.IsNullOrWhiteSpace(Carrier.ParticipantId)) missing.Add("идентификатор участника ЭПД перевозчика");
        if (string.IsNullOrWhiteSpace(LoadingPoint)) missing.Add("адрес погрузки");
        if (string.IsNullOrWhiteSpace(UnloadingPoint)) missing.Add("адрес выгрузки");
        // Gross mass must be known for every cargo line.
        if (TotalGrossWeightKg is null) missing.Add("масса брутто груза (вес единицы товара)");
        // Package count must be known for every cargo line.
        if (Cargo.Any(c => c.PackageCount is null)) missing.Add("количество грузовых мест (единиц в месте)");
        return missing;
    }

    /// <summary>SHA-256 of the canonical JSON.</summary>
    [JsonIgnore]
    public string ContentSha256 => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ToCanonicalJson())));

    /// <summary>
    /// Properties are written in declaration order. The computed members are marked JsonIgnore, so
    /// the hash covers only stored facts.
    /// </summary>
    public string ToCanonicalJson() => JsonSerializer.Serialize(this, CanonicalJson);

    /// <summary>
    /// The JSON literal null gives a DomainException. Malformed JSON throws JsonException instead.
    /// </summary>
    public static EtrnDraft FromJson(string json) =>
        JsonSerializer.Deserialize<EtrnDraft>(json, CanonicalJson) ?? throw new DomainException("etrn.draft_invalid", "Empty ЭТрН draft.");
}
