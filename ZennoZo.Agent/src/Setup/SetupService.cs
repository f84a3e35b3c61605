/*
 * Keeps the agent's setup in two stores. The settings file config/setup.json holds the
 * organization, the 1C connection and infobase, and the ASTRAL keys, with an in-memory copy in
 * _settings. The repository document holds the warehouse selection, wizard progress and connection
 * checks, mirrored in Stored. LoadAsync has to run first; until then the views see only
 * configuration and defaults. The read members lay each saved non-blank value over appsettings or
 * the options they are given. Each save method checks its input and returns a list of problems;
 * only an empty list leads to a write, made under one shared semaphore.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.ChestnyZnak;
using ZennoZo.Adapters.Edo.Astral;
using ZennoZo.Adapters.Etrn.Astral;
using ZennoZo.Adapters.OneC;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Setup;

namespace ZennoZo.Agent.Setup;

/// <summary>
/// Настройка агента из мастера первого запуска: организация, подключение к 1С и её
/// информационная база, АСТрал для ЭТрН и ЭДО — в <c>config/setup.json</c> каталога данных
/// (как настройки, они не применяются молча при восстановлении копии); выбор отделений,
/// прогресс мастера и проверки — в документе настройки (<see cref="IAgentSetupRepository"/>).
/// Сохранённое перекрывает значения appsettings; пустое — оставляет их.
/// </summary>
public sealed partial class SetupService : IWarehouseScope
{
    /// <summary>Шаги мастера по порядку.</summary>
    public static readonly string[] Steps = ["organization", "onec", "warehouses", "locations", "integrations", "summary"];

    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase; the same
    /// options both read and write setup.json, so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IAgentSetupRepository _repository;
    private readonly IOptionsMonitor<OneCOptions> _oneC;
    private readonly IConfiguration _configuration;
    private readonly IClock _clock;
    /// <summary>
    /// Chooses the DPAPI scope for secrets this instance protects: the machine key in service mode,
    /// the current user's key otherwise.
    /// </summary>
    private readonly bool _serviceMode;
    /// <summary>
    /// Resolved once, to &lt;data directory&gt;/config/setup.json; a later change to the agent
    /// options does not move the file.
    /// </summary>
    private readonly string _file;
    /// <summary>
    /// One gate serves both SaveSettingsAsync and SaveDocumentAsync, so no two saves ever
    /// interleave their read-modify-write.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stays empty until LoadAsync runs, and is replaced only after a successful write, so readers
    /// see either the whole old record or the whole new one.
    /// </summary>
    private Settings _settings = new();

    public SetupService(IAgentSetupRepository repository, IOptionsMonitor<OneCOptions> oneC,
        IConfiguration configuration, IOptions<AgentOptions> agent, IClock clock)
    {
        _repository = repository;
        _oneC = oneC;
        _configuration = configuration;
        _clock = clock;
        _serviceMode = agent.Value.ServiceMode;
        _file = Path.Combine(agent.Value.ResolveDataDirectory(), "config", "setup.json");
    }

    /// <summary>Сохранённый документ настройки; null — мастер ещё ничего не сохранял.</summary>
    public StoredAgentSetup? Stored { get; private set; }

    /// <summary>
    /// With nothing stored, each access builds a new empty document, so changes made to it are kept
    /// nowhere.
    /// </summary>
    public AgentSetupDocument Document => Stored?.Document ?? new AgentSetupDocument();

    /// <summary>Первый запуск — мастер не завершён.</summary>
    public bool FirstRun => Document.Wizard?.FinishedAt is null;

    /// <summary>Отделения 1С, которые обслуживает этот агент; null или пусто — все.</summary>
    public IReadOnlyList<WarehouseSelection>? Warehouses => Document.Warehouses;

    /// <summary>Адаптеры 1С, из которых выбирает мастер.</summary>
    public IReadOnlyList<OneCAdapterProfile> OfferedAdapters => OneCAdapters.All;

    /// <summary>Читает сохранённое (при старте агента).</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        Stored = await _repository.GetAsync(ct);
        // A missing file and a file holding JSON null both give empty Settings; malformed JSON
        // makes Deserialize throw, and LoadAsync throws with it.
        _settings = File.Exists(_file)
            ? JsonSerializer.Deserialize<Settings>(await File.ReadAllTextAsync(_file, ct), Json) ?? new Settings()
            : new Settings();
    }

    /// <summary>
    /// A null or empty selection serves every warehouse; otherwise SourceId is matched
    /// case-insensitively, so a selection of "WH1" serves "wh1".
    /// </summary>
    public bool Serves(SourceRef warehouse) =>
        Warehouses is not { Count: > 0 } chosen
        || chosen.Any(w => string.Equals(w.SourceId, warehouse.SourceId, StringComparison.OrdinalIgnoreCase));

    // ── Организация ──────────────────────────────────────────────────────────

    public OrganizationView Organization
    {
        get
        {
            var saved = _settings.Organization;
            var file = _configuration.GetSection("Setup:Organization");
            // Source is "setup" once any organization has been saved, otherwise "config" if the
            // Setup:Organization section exists, otherwise "none".
            var source = saved is not null ? "setup" : file.Exists() ? "config" : "none";
            // Each field falls back on its own: a saved organization with a null Kpp still shows
            // the Kpp from configuration.
            var name = saved?.Name ?? file["Name"];
            var inn = saved?.Inn ?? file["Inn"];
            return new OrganizationView(name, inn, saved?.Kpp ?? file["Kpp"],
                saved?.CertificateThumbprint ?? file["CertificateThumbprint"], source,
                !string.IsNullOrWhiteSpace(name) && ChestnyZnakOptions.IsValidInn(inn));
        }
    }

    public Task<IReadOnlyList<string>> SaveOrganizationAsync(OrganizationUpdate update, string actor, CancellationToken ct)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(update.Name)) problems.Add("Укажите наименование организации.");
        // KPP is optional, but a given one is trimmed and must be nine digits or capital Latin
        // letters.
        if (!ChestnyZnakOptions.IsValidInn(update.Inn)) problems.Add("ИНН — 10 цифр (организация) или 12 (ИП).");
        if (!string.IsNullOrWhiteSpace(update.Kpp) && !KppPattern().IsMatch(update.Kpp.Trim()))
            problems.Add("КПП — 9 символов.");
        // Separators are stripped and letters upper-cased before the length check, so "3f 2a …"
        // with spaces becomes "3F2A…", and it must leave exactly 40 hex digits.
        var thumbprint = Blank(update.CertificateThumbprint) is { } t ? NonHex().Replace(t, "").ToUpperInvariant() : null;
        if (thumbprint is not null && thumbprint.Length != 40)
            problems.Add("Отпечаток сертификата — 40 шестнадцатеричных знаков.");
        // With any problem, SaveSettingsAsync returns before it calls this lambda, so the
        // null-forgiving Name and Inn are reached only once both have passed validation; the saved
        // organization replaces the old one whole.
        return SaveSettingsAsync(problems, s => s with
        {
            Organization = new OrganizationUpdate(update.Name!.Trim(), update.Inn!.Trim(), Blank(update.Kpp), thumbprint),
        }, ct);
    }

    // ── 1С ───────────────────────────────────────────────────────────────────

    /// <summary>Подключение к 1С: сохранённое мастером поверх секции <c>OneC</c>.</summary>
    public OneCOptions OneC
    {
        get
        {
            // Each saved field that is blank or null falls back to its own value in the OneC
            // options.
            var file = _oneC.CurrentValue;
            var saved = _settings.OneC;
            return new OneCOptions
            {
                BaseUrl = Blank(saved?.BaseUrl) ?? file.BaseUrl,
                Adapter = Blank(saved?.Adapter) ?? file.Adapter,
                Username = Blank(saved?.Username) ?? file.Username,
                Password = SecretProtector.TryUnprotect(saved?.Password) ?? file.Password,
                TimeoutSeconds = saved?.TimeoutSeconds ?? file.TimeoutSeconds,
            };
        }
    }

    /// <summary>Отпечаток настройки 1С: сменился — адаптер собирается заново.</summary>
    public string OneCFingerprint()
    {
        // Hashing the five effective values joined by newlines changes the fingerprint whenever
        // any of them changes, the password included, without exposing it; null values join as
        // empty strings.
        var o = OneC;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\n', o.BaseUrl, o.Adapter, o.Username, o.Password, o.TimeoutSeconds))));
    }

    public Task<IReadOnlyList<string>> SaveOneCAsync(OneCUpdate update, string actor, CancellationToken ct)
    {
        var problems = new List<string>();
        // Each check runs only for a non-blank field, so an empty field falls back to
        // configuration rather than failing.
        if (Blank(update.BaseUrl) is { } url && !ConfiguredOneCAdapter.TryBaseUri(url, out _))
            problems.Add("Адрес публикации 1С — абсолютный адрес http или https.");
        if (Blank(update.Adapter) is { } adapter
            && !OneCAdapters.All.Any(a => string.Equals(a.Id, adapter, StringComparison.OrdinalIgnoreCase)))
            problems.Add($"Адаптер 1С «{adapter}» неизвестен. Есть: {string.Join(", ", OneCAdapters.All.Select(a => a.Id))}.");
        // A null timeout passes and later falls back to the configured one; 0 or 601 is rejected.
        if (update.TimeoutSeconds is < 1 or > 600) problems.Add("Таймаут 1С — от 1 до 600 секунд.");
        // Lower-cased first, so "Server" is stored in the same form as OneC:Password-free
        // lowercase input and compared against the OneCInfoBase constants.
        var topology = Blank(update.InfoBaseTopology)?.ToLowerInvariant();
        if (topology is not (null or OneCInfoBase.File or OneCInfoBase.Server))
            problems.Add("Информационная база — file или server.");
        if (Blank(update.InfoBasePath) is { } path && !OneCInfoBase.IsFilePath(path))
            problems.Add("Каталог файловой базы — полный путь Windows (C:\\… или \\\\сервер\\папка).");
        if (Blank(update.InfoBaseServer) is { } server && !OneCInfoBase.IsServerAddress(server))
            problems.Add("Сервер 1С — имя или адрес, при необходимости с портом.");
        if (Blank(update.InfoBaseName) is { } name && !OneCInfoBase.IsInfoBaseName(name))
            problems.Add("Имя информационной базы — буквы, цифры, «_», «-», «.».");

        // Пароль: null — оставить прежний, пусто — стереть; открытым не хранится.
        var password = _settings.OneC?.Password;
        if (update.Password is not null)
        {
            password = update.Password.Length == 0 ? null : SecretProtector.Protect(update.Password, _serviceMode);
            // Without this check, a non-empty password on a system without DPAPI would be stored
            // as null and silently erase the previous one.
            if (update.Password.Length > 0 && password is null)
                problems.Add("Пароль 1С нельзя сохранить защищённым на этой системе: задайте его в OneC:Password.");
        }

        // The whole OneC section is replaced with normalised strings; TimeoutSeconds is kept as
        // sent, null included.
        return SaveSettingsAsync(problems, s => s with
        {
            OneC = update with
            {
                BaseUrl = Blank(update.BaseUrl), Adapter = Blank(update.Adapter), Username = Blank(update.Username),
                Password = password, InfoBaseTopology = topology, InfoBasePath = Blank(update.InfoBasePath),
                InfoBaseServer = Blank(update.InfoBaseServer), InfoBaseName = Blank(update.InfoBaseName),
            },
        }, ct);
    }

    /// <summary>
    /// Shows the effective values but only whether a password is set; source is "setup" once any
    /// OneC section is saved, even when single fields still come from configuration.
    /// </summary>
    public object OneCView()
    {
        var o = OneC;
        return new
        {
            baseUrl = o.BaseUrl,
            adapter = o.Adapter,
            username = o.Username,
            passwordSet = !string.IsNullOrEmpty(o.Password),
            timeoutSeconds = o.TimeoutSeconds,
            configured = ConfiguredOneCAdapter.TryBaseUri(o.BaseUrl, out _),
            source = _settings.OneC is null ? "config" : "setup",
        };
    }

    /// <summary>Информационная база, в которую ставится пакет.</summary>
    public object InfoBaseView()
    {
        // Reads saved settings only, with no fallback to configuration.
        var o = _settings.OneC;
        return new
        {
            topology = o?.InfoBaseTopology ?? OneCInfoBase.File,
            path = o?.InfoBasePath,
            server = o?.InfoBaseServer,
            name = o?.InfoBaseName,
            configured = o?.InfoBaseTopology == OneCInfoBase.Server
                ? OneCInfoBase.IsServerAddress(o.InfoBaseServer) && OneCInfoBase.IsInfoBaseName(o.InfoBaseName)
                : OneCInfoBase.IsFilePath(o?.InfoBasePath),
        };
    }

    /// <summary>Пакет расширения выбранного адаптера, его происхождение и команды установки.</summary>
    public object OneCPackageView()
    {
        var o = _settings.OneC;
        // The adapter is matched case-insensitively to the effective OneC.Adapter; an unknown or
        // missing one falls back to the first listed profile.
        var profile = OneCAdapters.All.FirstOrDefault(a => string.Equals(a.Id, OneC.Adapter, StringComparison.OrdinalIgnoreCase))
            ?? OneCAdapters.All[0];
        var topology = o?.InfoBaseTopology ?? OneCInfoBase.File;
        // Рядом с агентом пакет лежит в 1c/ с отметкой о сборке <пакет>.json.
        var directory = Path.Combine(AppContext.BaseDirectory, "1c");
        // The marker sits beside the package: 1c/<package>.json next to 1c/<package>.cfe under the
        // agent's base directory.
        var marker = Path.Combine(directory, profile.Package + ".json");
        OneCPackageProvenance? provenance = null;
        // With no marker file, provenance stays null in the view.
        if (File.Exists(marker))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(marker));
                var package = Path.Combine(directory, profile.Package + ".cfe");
                // RootElement belongs to the JsonDocument disposed at the end of the using block,
                // so it is cloned to outlive it; the package hash is computed only when the .cfe
                // file exists.
                provenance = OneCPackageProvenance.ConvertMarker(document.RootElement.Clone(),
                    File.Exists(package) ? Maintenance.BackupArchive.Sha256(package) : null, null);
            }
            catch (JsonException e)
            {
                // Only a JSON parse error is caught: provenance is then built with no marker
                // element and the parse message, and the view is still returned.
                provenance = OneCPackageProvenance.ConvertMarker(null, null, null, e.Message);
            }
        }

        return new
        {
            adapter = profile.Id,
            package = profile.Package,
            status = profile.Status.ToString().ToUpperInvariant(),
            provenance,
            commands = OneCPackageCommandBuilder.Build(null, profile.Package, topology,
                o?.InfoBasePath, o?.InfoBaseServer, o?.InfoBaseName),
        };
    }

    // ── АСТрал: ЭТрН и ЭДО ───────────────────────────────────────────────────

    /// <summary>Подключение к Платформе ЭТрН: сохранённое мастером поверх <c>Etrn:Astral</c>.</summary>
    public AstralOptions EffectiveEtrnAstral(AstralOptions o)
    {
        // Only the API key and the two base URLs are overlaid; timeouts and waits always come from
        // the options passed in.
        var saved = _settings.EtrnAstral;
        return new AstralOptions
        {
            ApiKey = SecretProtector.TryUnprotect(saved?.ApiKey) ?? o.ApiKey,
            TestBaseUrl = Blank(saved?.TestBaseUrl) ?? o.TestBaseUrl,
            ProductionBaseUrl = Blank(saved?.ProductionBaseUrl) ?? o.ProductionBaseUrl,
            TimeoutSeconds = o.TimeoutSeconds,
            LongPollSeconds = o.LongPollSeconds,
            ResponseWaitSeconds = o.ResponseWaitSeconds,
            FileTtlSeconds = o.FileTtlSeconds,
        };
    }

    public Task<IReadOnlyList<string>> SaveEtrnAstralAsync(EtrnAstralUpdate update, string actor, CancellationToken ct)
    {
        // URL problems come first and Secret may add more; any one problem blocks the whole save.
        var problems = Urls(update.TestBaseUrl, update.ProductionBaseUrl);
        var key = Secret(update.ApiKey, _settings.EtrnAstral?.ApiKey, "API-ключ АСТрала", "Etrn:Astral:ApiKey", problems);
        return SaveSettingsAsync(problems, s => s with
        {
            EtrnAstral = new EtrnAstralUpdate(key, Blank(update.TestBaseUrl), Blank(update.ProductionBaseUrl)),
        }, ct);
    }

    /// <summary>
    /// Reports saved values only; apiKeySet is true for a stored protected key even if this account
    /// cannot unprotect it.
    /// </summary>
    public object EtrnAstralView()
    {
        var saved = _settings.EtrnAstral;
        return new
        {
            apiKeySet = !string.IsNullOrEmpty(saved?.ApiKey),
            testBaseUrl = saved?.TestBaseUrl,
            productionBaseUrl = saved?.ProductionBaseUrl,
            source = saved is null ? "config" : "setup",
        };
    }

    /// <summary>Подключение к Астрал.ЭДО: сохранённое мастером поверх <c>Edo:Astral</c>.</summary>
    public AstralEdoOptions EffectiveEdoAstral(AstralEdoOptions o)
    {
        // Token, abonent, auth mode and URLs are overlaid; TimeoutSeconds and PageSize always come
        // from the options passed in.
        var saved = _settings.EdoAstral;
        return new AstralEdoOptions
        {
            ApiToken = SecretProtector.TryUnprotect(saved?.ApiToken) ?? o.ApiToken,
            AbonentId = Blank(saved?.AbonentId) ?? o.AbonentId,
            AuthMode = Blank(saved?.AuthMode) ?? o.AuthMode,
            TestBaseUrl = Blank(saved?.TestBaseUrl) ?? o.TestBaseUrl,
            ProductionBaseUrl = Blank(saved?.ProductionBaseUrl) ?? o.ProductionBaseUrl,
            TimeoutSeconds = o.TimeoutSeconds,
            PageSize = o.PageSize,
        };
    }

    public Task<IReadOnlyList<string>> SaveEdoAstralAsync(EdoAstralUpdate update, string actor, CancellationToken ct)
    {
        var problems = Urls(update.TestBaseUrl, update.ProductionBaseUrl);
        // Lower-cased first, so "Token" is accepted and saved as "token"; a blank mode is saved as
        // null and falls back to configuration.
        var mode = Blank(update.AuthMode)?.ToLowerInvariant();
        if (mode is not (null or "token" or "certificate")) problems.Add("Вход в Астрал.ЭДО — token или certificate.");
        var token = Secret(update.ApiToken, _settings.EdoAstral?.ApiToken, "Токен Астрал.ЭДО", "Edo:Astral:ApiToken", problems);
        return SaveSettingsAsync(problems, s => s with
        {
            EdoAstral = new EdoAstralUpdate(token, Blank(update.AbonentId), mode,
                Blank(update.TestBaseUrl), Blank(update.ProductionBaseUrl)),
        }, ct);
    }

    public object EdoAstralView()
    {
        var saved = _settings.EdoAstral;
        return new
        {
            apiTokenSet = !string.IsNullOrEmpty(saved?.ApiToken),
            abonentId = saved?.AbonentId,
            authMode = saved?.AuthMode,
            testBaseUrl = saved?.TestBaseUrl,
            productionBaseUrl = saved?.ProductionBaseUrl,
            source = saved is null ? "config" : "setup",
        };
    }

    // ── Документ настройки: отделения, мастер, проверки ──────────────────────

    public Task<IReadOnlyList<string>> SaveWarehousesAsync(IReadOnlyList<WarehouseSelection> warehouses, string actor, CancellationToken ct)
    {
        var problems = new List<string>();
        // A null list counts as empty and clears the selection, so the agent serves every
        // warehouse.
        if ((warehouses ?? []).Any(w => string.IsNullOrWhiteSpace(w.SourceId)))
            problems.Add("У отделения нет идентификатора 1С.");
        // Duplicates are removed by trimmed ID regardless of case, keeping the first: " A1 " and
        // "a1" leave one entry "A1", whose blank name becomes "A1".
        return SaveDocumentAsync(problems, d => d.Warehouses = (warehouses ?? [])
            .DistinctBy(w => w.SourceId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(w => new WarehouseSelection(w.SourceId.Trim(), string.IsNullOrWhiteSpace(w.Name) ? w.SourceId.Trim() : w.Name.Trim()))
            .ToList(), actor, ct);
    }

    public Task<IReadOnlyList<string>> SaveWizardAsync(WizardUpdate update, string actor, CancellationToken ct)
    {
        var problems = new List<string>();
        // A null CurrentStep is dropped by OfType, so only the steps actually sent are checked, by
        // exact case.
        foreach (var step in (update.Completed ?? []).Append(update.CurrentStep).OfType<string>())
            if (!Steps.Contains(step)) problems.Add($"Шага «{step}» нет. Есть: {string.Join(", ", Steps)}.");
        return SaveDocumentAsync(problems, d =>
        {
            var wizard = d.Wizard ??= new WizardProgress();
            // Null CurrentStep or Completed keeps the saved value; a given Completed list replaces
            // it, de-duplicated in order.
            wizard.CurrentStep = update.CurrentStep ?? wizard.CurrentStep;
            if (update.Completed is not null) wizard.Completed = update.Completed.Distinct().ToList();
            // True stamps the current time again on every send, false clears it so FirstRun is
            // true again, and null leaves it as it is.
            if (update.Finished is { } finished) wizard.FinishedAt = finished ? _clock.UtcNow : null;
        }, actor, ct);
    }

    /// <summary>Записывает результаты проверок связи по разделам.</summary>
    public Task RecordChecksAsync(IReadOnlyDictionary<string, IntegrationCheckRecord> checks, string actor, CancellationToken ct) =>
        SaveDocumentAsync([], d =>
        {
            d.Checks ??= new();
            // Merges by key: sent sections overwrite their records and other sections keep theirs.
            foreach (var (key, record) in checks) d.Checks[key] = record;
        }, actor, ct);

    private async Task<IReadOnlyList<string>> SaveDocumentAsync(
        List<string> problems, Action<AgentSetupDocument> change, string actor, CancellationToken ct)
    {
        // When validation failed, no lock is taken and nothing is written.
        if (problems.Count > 0) return problems;
        await _gate.WaitAsync(ct);
        try
        {
            // Re-reading from the repository under the gate applies the change to the latest saved
            // document rather than to a possibly stale Stored.
            var document = (await _repository.GetAsync(ct))?.Document ?? new AgentSetupDocument();
            change(document);
            var stored = new StoredAgentSetup(document, _clock.UtcNow, actor);
            await _repository.SaveAsync(stored, ct);
            // Stored is updated only after SaveAsync returns, so a failed save leaves the previous
            // document in memory.
            Stored = stored;
            return problems;
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<string>> SaveSettingsAsync(
        List<string> problems, Func<Settings, Settings> change, CancellationToken ct)
    {
        if (problems.Count > 0) return problems;
        await _gate.WaitAsync(ct);
        try
        {
            // The change is applied to the current settings, so the sections it does not touch are
            // carried over.
            var settings = change(_settings);
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var temp = _file + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(settings, Json), ct);
            // The file is written to .tmp and then moved over setup.json, so the file is replaced
            // whole instead of being left half-written.
            File.Move(temp, _file, overwrite: true);
            _settings = settings;
            return problems;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Blank URLs are skipped and each one TryBaseUri rejects gives one message; the list is
    /// mutable so callers can append to it.
    /// </summary>
    private static List<string> Urls(params string?[] urls) =>
        urls.Select(Blank).OfType<string>()
            .Where(u => !ConfiguredOneCAdapter.TryBaseUri(u, out _))
            .Select(u => $"«{u}» — не абсолютный адрес http или https.")
            .ToList();

    /// <summary>Секрет: null — оставить прежний, пусто — стереть, иначе — защищённым.</summary>
    private string? Secret(string? value, string? previous, string title, string key, List<string> problems)
    {
        // The previous value is already protected and is kept unchanged.
        if (value is null) return previous;
        if (value.Length == 0) return null;
        var protectedValue = SecretProtector.Protect(value, _serviceMode);
        if (protectedValue is null)
            problems.Add($"{title} нельзя сохранить защищённым на этой системе: задайте его в {key}.");
        // When protection fails, null is returned together with a problem; the problem blocks the
        // save, so this null never reaches the file.
        return protectedValue;
    }

    /// <summary>
    /// Whitespace-only input becomes null and the rest is trimmed, so a blank saved value never
    /// overrides configuration.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Case-sensitive: lowercase letters fail.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Z]{9}$")]
    private static partial Regex KppPattern();

    /// <summary>
    /// Matches every character outside the hex digits, so replacing matches with "" strips spaces
    /// and colons.
    /// </summary>
    [GeneratedRegex(@"[^0-9A-Fa-f]")]
    private static partial Regex NonHex();

    /// <summary>Организация, как её видят мастер и лицензия.</summary>
    public sealed record OrganizationView(string? Name, string? Inn, string? Kpp, string? CertificateThumbprint,
        string Source, bool Configured);

    /// <summary>
    /// Serves both as the request and as the stored form of the organization.
    /// </summary>
    public sealed record OrganizationUpdate(string? Name, string? Inn, string? Kpp, string? CertificateThumbprint);

    /// <summary>Подключение к 1С и её информационная база (для установки пакета).</summary>
    public sealed record OneCUpdate(string? BaseUrl, string? Adapter, string? Username, string? Password,
        int? TimeoutSeconds, string? InfoBaseTopology = null, string? InfoBasePath = null,
        string? InfoBaseServer = null, string? InfoBaseName = null);

    /// <summary>
    /// In the stored form, ApiKey holds the protected value rather than the plain key.
    /// </summary>
    public sealed record EtrnAstralUpdate(string? ApiKey, string? TestBaseUrl, string? ProductionBaseUrl);

    /// <summary>
    /// In the stored form, ApiToken holds the protected value rather than the plain token.
    /// </summary>
    public sealed record EdoAstralUpdate(string? ApiToken, string? AbonentId, string? AuthMode,
        string? TestBaseUrl, string? ProductionBaseUrl);

    /// <summary>Прогресс мастера; <c>Finished</c> = true отмечает завершение, false — снимает.</summary>
    public sealed record WizardUpdate(string? CurrentStep, IReadOnlyList<string>? Completed, bool? Finished);

    /// <summary>Содержимое <c>config/setup.json</c>; секреты — защищённые.</summary>
    private sealed record Settings(
        OrganizationUpdate? Organization = null, OneCUpdate? OneC = null,
        EtrnAstralUpdate? EtrnAstral = null, EdoAstralUpdate? EdoAstral = null);
}
