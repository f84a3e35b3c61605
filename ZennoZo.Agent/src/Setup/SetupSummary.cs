/*
 * Turns collected facts about the agent's connections into an ordered board of sections, each with
 * a status constant, a hint and the last stored check. Build calls one helper per complex section,
 * builds the simple ones inline, and then derives readiness from the 1c, organization and
 * locations sections. A section flagged Checked carries a result newer than its stored check, and
 * Records turns exactly those sections, filtered by the caller's chosen keys, into check records
 * stamped with the board time. Nothing here does I/O, so the same Facts always give the same
 * board.
 */
using ZennoZo.Application.OneC;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Setup;
using ZennoZo.Application.Signing;

namespace ZennoZo.Agent.Setup;

/// <summary>
/// «Состояние связей»: из собранных фактов — разделы с состоянием и подсказкой, что сделать.
/// Чистая функция фактов: сеть трогает только <see cref="SetupSummaryService"/>.
/// </summary>
public static class SetupSummary
{
    /// <summary>
    /// Status values written into Section.Status; Build's readiness rule accepts Ok, or Unchecked
    /// when the stored check for that section is Ok.
    /// </summary>
    public const string Ok = "ok";
    public const string Warning = "warning";
    public const string Error = "error";
    public const string NotConfigured = "not_configured";
    public const string Unchecked = "unchecked";

    /// <summary>Состояние регуляторной связи; <c>Test</c> — null, если проверку не запускали.</summary>
    public sealed record Regulatory(bool Configured, string Provider, IReadOnlyList<string> Capabilities,
        ConnectionTestResult? Test, bool ProviderSelected);

    /// <summary>Сертификаты подписи, найденные проверкой, или причина, почему список не получен.</summary>
    public sealed record Certificates(DateTimeOffset CheckedAt, IReadOnlyList<SigningCertificate> List, string? Problem);

    /// <summary>Лицензия, как её показывает сводка.</summary>
    public sealed record Licence(string Status, string Label, bool NewWork, string? Problem,
        DateTimeOffset? ValidUntil, string? Plan, string Severity);

    /// <summary>Всё, из чего строится сводка.</summary>
    public sealed record Facts
    {
        /// <summary>
        /// A null OneC, Certificates, RegulatoryEdo, Checks or Licence means that fact is absent:
        /// the matching section becomes Unchecked, is left out of the board (EDO, licence) or has
        /// no last check.
        /// </summary>
        public Facts(OneCIntegrationStatus? oneC, bool oneCConfigured, int warehouseCount, int storageZoneCount,
            bool receivingPointConfigured, int phonesActive, string? organizationInn, Certificates? certificates,
            Regulatory regulatory, Regulatory? regulatoryEdo, Regulatory etrn, Regulatory mercury,
            IReadOnlyDictionary<string, IntegrationCheckRecord>? checks, DateTimeOffset now, Licence? licence)
        {
            OneC = oneC; OneCConfigured = oneCConfigured; WarehouseCount = warehouseCount;
            StorageZoneCount = storageZoneCount; ReceivingPointConfigured = receivingPointConfigured;
            PhonesActive = phonesActive; OrganizationInn = organizationInn; Certificates = certificates;
            Regulatory = regulatory; RegulatoryEdo = regulatoryEdo; Etrn = etrn; Mercury = mercury;
            Checks = checks; Now = now; Licence = licence;
        }

        public OneCIntegrationStatus? OneC { get; }
        public bool OneCConfigured { get; }
        public int WarehouseCount { get; }
        public int StorageZoneCount { get; }
        public bool ReceivingPointConfigured { get; }
        public int PhonesActive { get; }
        public string? OrganizationInn { get; }
        public Certificates? Certificates { get; }
        public Regulatory Regulatory { get; }
        public Regulatory? RegulatoryEdo { get; }
        public Regulatory Etrn { get; }
        public Regulatory Mercury { get; }
        /// <summary>
        /// Stored checks keyed by section key such as "1c" or "certificate"; Build looks each one
        /// up and passes it through unchanged as Section.LastCheck.
        /// </summary>
        public IReadOnlyDictionary<string, IntegrationCheckRecord>? Checks { get; }
        /// <summary>
        /// Stamps the board and is the moment at which certificate validity is judged.
        /// </summary>
        public DateTimeOffset Now { get; }
        public Licence? Licence { get; }
    }

    /// <summary>Раздел сводки. <c>LastCheck</c> — сохранённая проверка раздела.</summary>
    public sealed record Section(string Key, string Title, string Status, string Summary,
        bool Checked, IntegrationCheckRecord? LastCheck);

    /// <summary>Сводка: разделы по порядку, готовность к работе и лицензия.</summary>
    public sealed record Board(DateTimeOffset GeneratedAt, bool Ready, IReadOnlyList<Section> Sections, Licence? Licence);

    /// <summary>
    /// Section order is fixed, with EDO present only when its facts exist and the licence only when
    /// given. Each key is added at most once, which keeps the ToDictionary in Records from meeting
    /// duplicate keys.
    /// </summary>
    public static Board Build(Facts f)
    {
        // A null Checks and an unknown key both yield null, so the section then has no LastCheck.
        IntegrationCheckRecord? Last(string key) => f.Checks?.GetValueOrDefault(key);
        // For locations, zero zones is reported before a missing receiving point, e.g. 3 zones
        // without a receiving point give Warning "Нет зоны приёмки.", while 0 zones give the zone
        // hint whatever the receiving point.
        var sections = new List<Section>
        {
            OneCSection(f, Last("1c")),
            PackageSection(f, Last("package")),
            new("warehouses", "Отделения 1С", f.WarehouseCount > 0 ? Ok : Warning,
                f.WarehouseCount > 0 ? $"Выбрано отделений: {f.WarehouseCount}." : "Отделения не выбраны — агент берёт задания всех.",
                false, null),
            new("locations", "Склад", f.StorageZoneCount > 0 && f.ReceivingPointConfigured ? Ok : Warning,
                f.StorageZoneCount > 0 && f.ReceivingPointConfigured
                    ? $"Зон хранения: {f.StorageZoneCount}; зона приёмки есть."
                    : f.StorageZoneCount == 0 ? "Нет зон хранения — заведите базовые отделения." : "Нет зоны приёмки.",
                false, null),
            new("phones", "Телефоны", f.PhonesActive > 0 ? Ok : Warning,
                f.PhonesActive > 0 ? $"Подключено телефонов: {f.PhonesActive}." : "Ни один телефон не подключён.", false, null),
            new("organization", "Организация", string.IsNullOrWhiteSpace(f.OrganizationInn) ? NotConfigured : Ok,
                string.IsNullOrWhiteSpace(f.OrganizationInn) ? "Укажите организацию и ИНН." : $"ИНН {f.OrganizationInn}.",
                false, null),
            CertificateSection(f, Last("certificate")),
            RegulatorySection("chestny-znak", "Честный ЗНАК", f.Regulatory, false, Last("chestny-znak")),
        };
        if (f.RegulatoryEdo is { } edo) sections.Add(RegulatorySection("edo", "ЭДО", edo, false, Last("edo")));
        // Only ETrN passes selectable as true, so only its hint can name an operator that was
        // chosen but not configured.
        sections.Add(RegulatorySection("etrn", "ЭТрН", f.Etrn, true, Last("etrn")));
        sections.Add(RegulatorySection("mercury", "Меркурий", f.Mercury, false, Last("mercury")));
        // NewWork with severity "info" maps to Ok, NewWork with any other severity to Warning, and
        // no new work to Error; the hint prefers Problem over Label.
        if (f.Licence is { } l)
            sections.Add(new("licence", "Лицензия", l.NewWork ? (l.Severity == "info" ? Ok : Warning) : Error,
                l.Problem ?? l.Label, false, null));

        // Readiness looks only at 1c, organization and locations, and of these only 1c can be
        // Unchecked. A 1c section not checked in this run still counts when its stored check was
        // Ok; any Warning, Error or NotConfigured among the three, e.g. zero storage zones, makes
        // ready false.
        var ready = sections.Where(s => s.Key is "1c" or "organization" or "locations").All(s => s.Status == Ok
            || (s.Status == Unchecked && s.LastCheck?.Status == Ok));
        return new Board(f.Now, ready, sections, f.Licence);
    }

    /// <summary>Записи проверок выбранных разделов, проверенных в этой сводке.</summary>
    public static IReadOnlyDictionary<string, IntegrationCheckRecord> Records(Board board, HashSet<string> picked) =>
        board.Sections.Where(s => s.Checked && picked.Contains(s.Key))
            .ToDictionary(s => s.Key, s => new IntegrationCheckRecord(board.GeneratedAt, s.Status, s.Summary));

    /// <summary>
    /// Checks run in order: not configured, then no status collected, then unreachable, then
    /// capability support. The first two never mark the section as freshly checked.
    /// </summary>
    private static Section OneCSection(Facts f, IntegrationCheckRecord? last)
    {
        if (!f.OneCConfigured)
            return new("1c", "1С", NotConfigured, "Укажите адрес публикации 1С.", false, last);
        if (f.OneC is not { } s)
            return new("1c", "1С", Unchecked, "1С ещё не проверяли.", false, last);
        // The status is fresh when there is no stored check or it is newer, e.g. a status at 10:05
        // against a record at 10:00 gives Checked true, and equal times give false.
        var isNew = last is null || s.CheckedAt > last.At;
        if (!s.Reachable)
            return new("1c", "1С", Error, "1С недоступна: " + s.Error, isNew, last);
        // Capabilities are taken as present once the status is reachable; Supported picks Ok or
        // Error and Report becomes the summary verbatim.
        var c = s.Capabilities!;
        return new("1c", "1С", c.Supported ? Ok : Error, c.Report, isNew, last);
    }

    /// <summary>
    /// The package is judged only from a reachable 1С status that has capabilities; otherwise it
    /// stays Unchecked and unflagged, whatever state the 1c section shows.
    /// </summary>
    private static Section PackageSection(Facts f, IntegrationCheckRecord? last)
    {
        if (f.OneC is not { Reachable: true, Capabilities: { } c } s)
            return new("package", "Пакет 1С", Unchecked, "Пакет проверяется вместе с 1С.", false, last);
        // Uses the same freshness rule as the 1c section, comparing the 1С status time with the
        // package's own stored check.
        var isNew = last is null || s.CheckedAt > last.At;
        return c.Package is { } p
            ? new("package", "Пакет 1С", Ok, $"Пакет {p.Name} {p.Version} установлен.", isNew, last)
            : new("package", "Пакет 1С", Warning, "Пакет ZennoZo в 1С не найден — установите расширение.", isNew, last);
    }

    private static Section CertificateSection(Facts f, IntegrationCheckRecord? last)
    {
        if (f.Certificates is not { } c)
            return new("certificate", "Сертификат подписи", Unchecked, "Сертификаты ещё не проверяли.", false, last);
        // A listing problem takes precedence over any certificates and is always flagged as fresh.
        if (c.Problem is not null)
            return new("certificate", "Сертификат подписи", Error, c.Problem, true, last);
        // A certificate counts only with a private key and validity at Now; e.g. two keyed
        // certificates, one expired, give 1 and Ok, while keyless ones alone give Warning.
        var usable = c.List.Count(x => x.HasPrivateKey && x.IsValidAt(f.Now));
        return new("certificate", "Сертификат подписи", usable > 0 ? Ok : Warning,
            usable > 0 ? $"Действующих сертификатов с ключом: {usable}." : "Нет действующего сертификата с закрытым ключом.",
            true, last);
    }

    /// <summary>
    /// Shared by Честный ЗНАК, EDO, ETrN and Mercury: not configured gives NotConfigured, no test
    /// gives Unchecked, a test gives Ok or Error, and only a test result sets Checked.
    /// </summary>
    private static Section RegulatorySection(string key, string title, Regulatory r, bool selectable,
        IntegrationCheckRecord? last)
    {
        if (!r.Configured)
            return new(key, title, NotConfigured,
                selectable && r.ProviderSelected ? $"Оператор «{r.Provider}» выбран, но не настроен." : "Не подключено.",
                false, last);
        if (r.Test is not { } t)
            return new(key, title, Unchecked, $"Оператор «{r.Provider}»; связь ещё не проверяли.", false, last);
        return t.Connected
            ? new(key, title, Ok, $"Оператор «{r.Provider}»: связь есть.", true, last)
            : new(key, title, Error, $"Оператор «{r.Provider}»: {t.Error?.Message ?? "нет связи"}.", true, last);
    }
}
