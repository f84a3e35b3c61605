using System.Text.Json.Serialization;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Настройки интеграции с ГИС ЭТрН: провайдер, контур, участник, роли, подпись
/// и профиль формируемых распоряжений.
/// </summary>
public sealed class EtrnSettings
{
    /// <summary>
    /// Stored provider value that means the integration is off; compared case-insensitively by
    /// HasProvider.
    /// </summary>
    public const string ProviderNone = "none";
    public const string ProviderAstral = "astral";

    /// <summary>
    /// Defaults to the off value, so a fresh settings object has no provider until one is chosen.
    /// </summary>
    public string Provider { get; set; } = ProviderNone;

    /// <summary>
    /// Blank, whitespace or "none" in any letter case all count as no provider. Excluded from JSON
    /// because it is derived from Provider.
    /// </summary>
    [JsonIgnore]
    public bool HasProvider => !string.IsNullOrWhiteSpace(Provider)
                               && !Provider.Equals(ProviderNone, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validate accepts only "test" or "production", matched case-sensitively.
    /// </summary>
    public string Environment { get; set; } = EtrnKnowledge.EnvironmentTest;

    /// <summary>Отображаемое имя участника.</summary>
    public string OrganizationName { get; set; } = "";
    /// <summary>ИНН — 10 цифр у юрлица, 12 у ИП.</summary>
    public string Inn { get; set; } = "";
    /// <summary>КПП (9 знаков).</summary>
    public string Kpp { get; set; } = "";
    /// <summary>Идентификатор участника ЭДО.</summary>
    public string ParticipantId { get; set; } = "";

    /// <summary>Адрес погрузки.</summary>
    public string LoadingAddress { get; set; } = "";

    /// <summary>Роли в создаваемых распоряжениях: грузоотправитель, перевозчик, грузополучатель.</summary>
    public List<EtrnRole> Roles { get; set; } = [];

    /// <summary>local — подпись ключом на этой машине; operator — подписывает оператор.</summary>
    public string SigningMode { get; set; } = "local";

    /// <summary>
    /// May include spaces or other separators; NormalizedThumbprint strips them before the length
    /// check.
    /// </summary>
    public string CertificateThumbprint { get; set; } = "";

    /// <summary>ФИО и должность подписанта формируемых распоряжений.</summary>
    public string? SignerName { get; set; }
    /// <summary>
    /// Optional, like SignerName; null means no position is set.
    /// </summary>
    public string? SignerPosition { get; set; }

    /// <summary>Поля, которые ЭТрН требует в распоряжении, но продукт их сам не знает.</summary>
    public EtrnTitleProfile TitleProfile { get; set; } = new();

    /// <summary>Автоматически формировать распоряжение ЭТрН. По умолчанию выключено.</summary>
    public bool AutoSubmit { get; set; }

    /// <summary>Объединять остановки одного грузополучателя в одном распоряжении. По умолчанию выключено.</summary>
    public bool MergeStopsOfSameConsignee { get; set; }

    /// <summary>Единицы измерения и массы по продуктам.</summary>
    public Dictionary<Guid, EtrnUnitMeasures> ProductMeasures { get; set; } = new();

    /// <summary>
    /// Audit fields describing the last save; Validate never checks them.
    /// </summary>
    public DateTimeOffset? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// Any value other than "operator", in any letter case, means local signing. Validate, however,
    /// accepts only exact lowercase "local" or "operator".
    /// </summary>
    [JsonIgnore]
    public bool LocalSigning => !SigningMode.Equals("operator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps only ASCII hex digits and uppercases them, so "ab cd:01" becomes "ABCD01". A null
    /// thumbprint yields an empty string.
    /// </summary>
    [JsonIgnore]
    public string NormalizedThumbprint => new string((CertificateThumbprint ?? "")
        .Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>Копия настроек; роли, профиль распоряжения и меры продуктов копируются.</summary>
    public EtrnSettings Clone()
    {
        // MemberwiseClone shares reference fields, so each mutable collection and the profile are
        // replaced below to keep the copy independent.
        var copy = (EtrnSettings)MemberwiseClone();
        // New list, but the EtrnRole items themselves are carried over as-is.
        copy.Roles = [.. Roles];
        copy.TitleProfile = TitleProfile.Clone();
        // New dictionary, so adding or removing entries does not touch the original.
        // EtrnUnitMeasures values are carried over as-is, and a null source gives an empty map.
        copy.ProductMeasures = new Dictionary<Guid, EtrnUnitMeasures>(ProductMeasures ?? new());
        return copy;
    }

    /// <summary>Пустой список, если настройки сохранимы.</summary>
    public IReadOnlyList<string> Validate()
    {
        // Gathers every failure instead of stopping at the first, so the user sees all problems at
        // once.
        var errors = new List<string>();
        // An empty INN is allowed. When one is given, it is trimmed and must be exactly 10 or 12
        // ASCII digits.
        if (!string.IsNullOrWhiteSpace(Inn)
            && (Inn.Trim().Length is not (10 or 12) || !Inn.Trim().All(char.IsAsciiDigit)))
            errors.Add("ИНН — 10 цифр (организация) или 12 (ИП).");
        // An empty KPP is allowed. When one is given, it must be exactly 9 ASCII letters or digits
        // after trimming.
        if (!string.IsNullOrWhiteSpace(Kpp)
            && (Kpp.Trim().Length != 9 || !Kpp.Trim().All(char.IsAsciiLetterOrDigit)))
            errors.Add("КПП — 9 знаков.");
        if (Environment is not ("test" or "production"))
            errors.Add("Контур: test или production.");
        if (SigningMode is not ("local" or "operator"))
            errors.Add("Подпись: local или operator.");
        // At least one role is required, even when no provider is configured.
        if (Roles.Count == 0)
            errors.Add("Нужна хотя бы одна роль: грузоотправитель, перевозчик или грузополучатель.");
        // An empty thumbprint passes. Otherwise exactly 40 hex digits must remain after
        // normalization.
        if (!string.IsNullOrWhiteSpace(CertificateThumbprint) && NormalizedThumbprint.Length != 40)
            errors.Add("Отпечаток сертификата — 40 шестнадцатеричных знаков (SHA-1).");
        return errors;
    }
}

/// <summary>
/// Поля распоряжения ЭТрН, которые продукт сам не знает; задаются в настройках.
/// </summary>
public sealed class EtrnTitleProfile
{
    /// <summary>Телефон принимающей стороны.</summary>
    public string? ContactPhone { get; set; }
    /// <summary>Контакт контрагента, если свой не указан.</summary>
    public string? CounterpartyContactFallback { get; set; } = "не указан";
    /// <summary>Состояние груза.</summary>
    public string? CargoState { get; set; } = "Твердое";
    /// <summary>Способ упаковки.</summary>
    public string? PackingMethod { get; set; } = "В упаковке";
    /// <summary>Указания по перевозке.</summary>
    public string? CarriageInstructions { get; set; } = "Не требуются";
    /// <summary>Код способа определения массы.</summary>
    public string? WeightMethod { get; set; } = "03";
    /// <summary>Код статуса подписанта.</summary>
    public string? SignerStatus { get; set; } = "1";
    /// <summary>Код вида упаковки.</summary>
    public string? PackageKindCode { get; set; }
    /// <summary>Профили транспорта по идентификатору; без совпадения берётся <see cref="DefaultVehicle"/>.</summary>
    public Dictionary<string, EtrnVehicleProfile> Vehicles { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used whenever no entry in Vehicles matches the fleet id.
    /// </summary>
    public EtrnVehicleProfile DefaultVehicle { get; set; } = new();

    /// <summary>
    /// Lookup ignores letter case. A null fleetId throws from TryGetValue.
    /// </summary>
    public EtrnVehicleProfile VehicleFor(string fleetId)
        => Vehicles.TryGetValue(fleetId, out var v) ? v : DefaultVehicle;

    public EtrnTitleProfile Clone()
    {
        // Vehicles gets its own dictionary, still ignoring case. DefaultVehicle and the vehicle
        // profiles themselves stay shared with the original.
        var copy = (EtrnTitleProfile)MemberwiseClone();
        copy.Vehicles = new Dictionary<string, EtrnVehicleProfile>(Vehicles, StringComparer.OrdinalIgnoreCase);
        return copy;
    }
}

/// <summary>Транспортное средство для распоряжения.</summary>
public sealed class EtrnVehicleProfile
{
    /// <summary>
    /// Default vehicle type used when a profile is created without one.
    /// </summary>
    public string Type { get; set; } = "Грузовой автомобиль";
    public string Ownership { get; set; } = "1";
    /// <summary>Грузоподъёмность, т. Пусто — не указана.</summary>
    public decimal? CapacityTonnes { get; set; }
    /// <summary>Объём, м³. Пусто — не указан.</summary>
    public decimal? VolumeM3 { get; set; }
    /// <summary>Марка.</summary>
    public string? Brand { get; set; }
}
