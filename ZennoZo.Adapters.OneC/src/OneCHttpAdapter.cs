/*
 * Connects the agent to a 1C HTTP service: it reads capabilities, open tasks and reference lists,
 * and it forwards write-backs. Each read and write first checks the profile's status. An
 * unreleased adapter refuses lists and tasks with an exception and refuses writes with a
 * NotSupported result. Capabilities come from /capabilities, or from /tasks when that endpoint
 * returns 404, and both paths pass through Judge, which can downgrade what the database claims.
 * Picking and shipment re-query capabilities before each send, while acceptance and placement go
 * straight to the write-back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Adapters.OneC;

/// <summary>
/// HTTP-публикация порта: чтение заданий/справочников и обратная запись — приёмка, размещение,
/// отбор и отгрузка. Адаптер, который ещё не выпущен, ни читать, ни писать не даёт.
/// </summary>
public abstract class OneCHttpAdapter : IZennoZo1CAdapter
{
    /// <summary>
    /// Shared by every deserialization here; member names, including those set by JsonPropertyName,
    /// match regardless of case, so "Supported" and "supported" bind alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly OneCTaskSource _tasks;
    /// <summary>
    /// Task reading and write-back are handed to helpers built over the same HttpClient as the
    /// reads below, so all requests share one client.
    /// </summary>
    private readonly OneCWriteBack _writeBack;

    protected OneCHttpAdapter(HttpClient http, OneCAdapterProfile profile)
    {
        _http = http;
        Profile = profile;
        _tasks = new OneCTaskSource(http);
        _writeBack = new OneCWriteBack(http);
    }

    /// <summary>Что о публикации знает сам Агент: статус адаптера, редакция базы, пакет.</summary>
    public OneCAdapterProfile Profile { get; }

    /// <summary>
    /// The profile id doubles as the adapter id; it is stamped into every capabilities record built
    /// here and into refusal messages.
    /// </summary>
    public string Id => Profile.Id;

    /// <summary>
    /// Что 1С реально может — спрашивается у базы, не угадывается по включённым опциям.
    /// База без пакета (нет /capabilities) проверяется по /tasks.
    /// </summary>
    public virtual async Task<OneCCapabilities> GetCapabilitiesAsync(CancellationToken ct = default)
    {
        HttpResponseMessage response;
        try
        {
            // Relative path, resolved against the client's base address. HttpRequestException and
            // TaskCanceledException (also raised by a client timeout) become
            // OneCUnavailableException only while the caller's token is not canceled; a real
            // cancellation propagates unchanged.
            response = await _http.GetAsync("capabilities", ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new OneCUnavailableException($"1С недоступна: {e.Message}", e);
        }

        // Disposing here covers both the legacy fallback and the parse path.
        using (response)
        {
            // 404 means no package endpoint rather than an outage, so the older /tasks probe
            // decides; any other non-success status, such as 500, throws instead of falling back.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return await LegacyCapabilitiesAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new OneCUnavailableException($"1С ответила {(int)response.StatusCode} на /capabilities");

            CapabilitiesDto? dto;
            // A JSON body that is not an object throws JsonException here; a body of literal null
            // deserializes to null and is rejected below.
            try { dto = JsonSerializer.Deserialize<CapabilitiesDto>(await response.Content.ReadAsStringAsync(ct), Json); }
            catch (JsonException e) { throw new OneCUnavailableException($"1С вернула не JSON на /capabilities: {e.Message}", e); }

            if (dto is null) throw new OneCUnavailableException("1С вернула пустой ответ на /capabilities");
            // The database's claim is never returned as is: FromDto checks the contract, then
            // Judge checks edition and release status.
            return Judge(FromDto(dto));
        }
    }

    public virtual Task<IReadOnlyList<SourceTask>> GetTasksAsync(CancellationToken ct = default)
    {
        // Unlike the reference lists, which throw OneCNotSupportedException, an unreleased adapter
        // is reported here with TaskSourceUnavailableException.
        if (Profile.Status != OneCAdapterStatus.Released)
            throw new TaskSourceUnavailableException(NotReleased);

        return _tasks.GetOpenTasksAsync(ct);
    }

    /// <summary>
    /// Entries whose id is null, empty or whitespace are skipped; the id is kept untrimmed, and a
    /// missing name becomes an empty string.
    /// </summary>
    public virtual async Task<IReadOnlyList<OneCWarehouse>> GetWarehousesAsync(CancellationToken ct = default) =>
        (await GetListAsync<WarehouseDto>("warehouses", ct))
            .Where(w => !string.IsNullOrWhiteSpace(w.Id))
            .Select(w => new OneCWarehouse(w.Id!, w.Name?.Trim() ?? ""))
            .ToList();

    /// <summary>
    /// Optional text fields go through Blank, so a whitespace-only GTIN, unit or marking category
    /// reaches the domain as null.
    /// </summary>
    public virtual async Task<IReadOnlyList<OneCProduct>> GetProductsAsync(CancellationToken ct = default) =>
        (await GetListAsync<ProductDto>("products", ct))
            .Where(p => !string.IsNullOrWhiteSpace(p.Id))
            .Select(p => new OneCProduct(p.Id!, p.Name?.Trim() ?? "", Blank(p.Gtin), Blank(p.Unit),
                Blank(p.MarkingCategory), OneCWire.ToMeasures(p.Measures)))
            .ToList();

    /// <summary>
    /// Conversion is left to OneCWire; OfType drops any element it maps to null, so such entries
    /// shrink the list instead of ending the read.
    /// </summary>
    public virtual async Task<IReadOnlyList<Counterparty>> GetCounterpartiesAsync(CancellationToken ct = default) =>
        (await GetListAsync<CounterpartyDto>("counterparties", ct))
            .Select(OneCWire.ToCounterparty)
            .OfType<Counterparty>()
            .ToList();

    /// <summary>
    /// Same filtering as counterparties: orders that OneCWire maps to null are left out.
    /// </summary>
    public virtual async Task<IReadOnlyList<OneCOrder>> GetOrdersAsync(CancellationToken ct = default) =>
        (await GetListAsync<OrderDto>("orders", ct))
            .Select(OneCWire.ToOrder)
            .OfType<OneCOrder>()
            .ToList();

    /// <summary>
    /// Acceptance and placement are not checked against reported capabilities; only the release
    /// status gates them.
    /// </summary>
    public virtual Task<OneCSubmissionResult> SubmitAcceptanceAsync(OneCSubmission submission, CancellationToken ct = default) =>
        SubmitAsync(submission, ct);

    public virtual Task<OneCSubmissionResult> SubmitPlacementAsync(OneCSubmission submission, CancellationToken ct = default) =>
        SubmitAsync(submission, ct);

    /// <summary>
    /// Picking and shipment pass a selector for the matching feature flag and the noun used in the
    /// refusal message.
    /// </summary>
    public virtual Task<OneCSubmissionResult> SubmitPickingAsync(OneCSubmission submission, CancellationToken ct = default) =>
        SubmitOutboundAsync(submission, f => f.Picking, "отбор", ct);

    public virtual Task<OneCSubmissionResult> SubmitShipmentAsync(OneCSubmission submission, CancellationToken ct = default) =>
        SubmitOutboundAsync(submission, f => f.Shipping, "отгрузку", ct);

    private string NotReleased => $"Адаптер 1С {Profile.Id} ещё не выпущен: сопоставление с конфигурацией не проверено на реальной базе (docs/1c/adapters.md)";

    /// <summary>
    /// An unreleased adapter gets a completed NotSupported result with no HTTP call; a released one
    /// posts through the write-back helper.
    /// </summary>
    private Task<OneCSubmissionResult> SubmitAsync(OneCSubmission submission, CancellationToken ct) =>
        Profile.Status != OneCAdapterStatus.Released
            ? Task.FromResult(OneCSubmissionResult.NotSupported(NotReleased))
            : _writeBack.PostAsync(submission, ct);

    private async Task<OneCSubmissionResult> SubmitOutboundAsync(
        OneCSubmission submission, Func<OneCFeatures, bool> offered, string what, CancellationToken ct)
    {
        OneCCapabilities capabilities;
        try
        {
            // Each outbound submission costs an extra capabilities request, plus a /tasks request
            // on a database without the package, before the actual post.
            capabilities = await GetCapabilitiesAsync(ct);
        }
        catch (OneCUnavailableException e)
        {
            // During a write, unavailability becomes an Unavailable result instead of an exception,
            // unlike the read methods, which throw.
            return new OneCSubmissionResult(WriteBackOutcome.Unavailable, Message: e.Message);
        }

        // The judged capabilities must be supported and have the selected flag set; otherwise the
        // refusal carries the capabilities Report text. SubmitAsync then rechecks release status.
        return capabilities.Supported && offered(capabilities.Features)
            ? await SubmitAsync(submission, ct)
            : OneCSubmissionResult.NotSupported($"1С ({Profile.Id}) не принимает {what}: {capabilities.Report}");
    }

    // База без /capabilities: если /tasks отвечает — это HTTP-сервис в базовой конфигурации,
    // иначе сервиса СкладСкан на этом адресе нет.
    private async Task<OneCCapabilities> LegacyCapabilitiesAsync(CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // Same exception mapping as the /capabilities request.
            response = await _http.GetAsync("tasks", ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new OneCUnavailableException($"1С недоступна: {e.Message}", e);
        }

        using (response)
        {
            // This path has no configuration details, so only a fixed display name is filled, and
            // synonym, version and vendor stay null.
            var configuration = new OneCConfigurationInfo("Конфигурация (без пакета СкладСкан)", null, null, null);
            if (!response.IsSuccessStatusCode)
            {
                // Any non-success status, 404 included, marks the address as unsupported with
                // edition Unknown; Judge keeps this reason and clears features.
                return Judge(new OneCCapabilities(
                    Id, OneCEdition.Unknown, configuration, Package: null, Platform: null,
                    Supported: false,
                    Reason: $"на этом адресе нет HTTP-сервиса СкладСкан (/capabilities и /tasks ответили {(int)response.StatusCode}): установите пакет {Profile.Package}",
                    Features: OneCFeatures.None,
                    Missing: [],
                    Source: OneCCapabilitiesSource.Legacy));
            }

            // A successful /tasks is taken to mean the Generic edition with only the legacy
            // features; Judge then rejects it if the profile targets another edition.
            return Judge(new OneCCapabilities(
                Id, OneCEdition.Generic, configuration, Package: null, Platform: null,
                Supported: true,
                Reason: $"1С без /capabilities: HTTP-сервис этапа 6 в базовой конфигурации; обновите до пакета {Profile.Package}",
                Features: OneCFeatures.Legacy,
                Missing: [],
                Source: OneCCapabilitiesSource.Legacy));
        }
    }

    /// <summary>
    /// База поддерживается, только если её редакция — та, на которую настроен адаптер, и адаптер
    /// выпущен: иначе её не пускают, даже если база сказала «supported: true».
    /// </summary>
    private OneCCapabilities Judge(OneCCapabilities reported)
    {
        // A database that reports itself unsupported keeps its own reason, but its features are
        // wiped so callers cannot act on them.
        if (!reported.Supported)
            return reported with { Features = OneCFeatures.None };

        // Example: a reported Generic edition against a profile for another edition turns
        // unsupported, with a reason naming the fitting adapter; with Unknown, the reason only
        // says the configuration was not recognized.
        if (reported.Edition != Profile.Edition)
        {
            return reported with
            {
                Supported = false,
                Features = OneCFeatures.None,
                Reason = reported.Edition == OneCEdition.Unknown
                    ? $"конфигурация не распознана"
                    : $"это {OneCCompatibilityReport.DisplayName(reported.Edition, reported.Configuration)}: нужен адаптер {OneCCompatibilityReport.AdapterFor(reported.Edition)}, а Агент настроен на {Profile.Id} (OneC:Adapter)",
            };
        }

        // Checked after the edition test, so a wrong edition reports the mismatch rather than the
        // release status.
        if (Profile.Status != OneCAdapterStatus.Released)
            return reported with { Supported = false, Features = OneCFeatures.None, Reason = NotReleased };

        // Причина остаётся только у базы без пакета — там это совет обновиться.
        return reported.Source != OneCCapabilitiesSource.Legacy
            ? reported with { Reason = null }
            : reported;
    }

    private OneCCapabilities FromDto(CapabilitiesDto dto)
    {
        // The configuration name defaults to an empty string and is not trimmed, while the other
        // configuration fields go through Blank.
        var configuration = new OneCConfigurationInfo(dto.Configuration?.Name ?? "",
            Blank(dto.Configuration?.Synonym), Blank(dto.Configuration?.Version), Blank(dto.Configuration?.Vendor));

        // A missing package object yields null package info; when the object is present, a missing
        // name or adapter becomes an empty string.
        var package = dto.Package is null ? null
            : new OneCPackageInfo(dto.Package.Name ?? "", dto.Package.Adapter ?? "",
                Version: Blank(dto.Package.Version), Contract: Blank(dto.Package.Contract));

        FeaturesDto? f = dto.Features;
        // Without a features object every flag is off; otherwise flags are passed positionally, so
        // their order must match the OneCFeatures constructor.
        var features = f is null ? OneCFeatures.None
            : new OneCFeatures(f.Receiving, f.Acceptance, f.Placement, f.Marking, f.Picking, f.Shipping,
                f.Warehouses, f.Products, f.Counterparties, f.ReceiptSupplier, f.ProductMeasures, f.Orders);

        // Support also requires the exact contract string: a database with supported=true on
        // contract "zennozo.1c.v2" is reported unsupported, with a reason naming both contracts.
        bool supported = dto.Supported && dto.Contract == "zennozo.1c.v1";
        // The contract reason replaces the database's own reason only when the database claimed
        // support; if it reported unsupported, its blanked reason is kept whatever the contract.
        string? reason = (dto.Supported && !supported)
            ? $"1С говорит на контракте «{dto.Contract}», Агент — на zennozo.1c.v1"
            : Blank(dto.Reason);

        // ParseEdition gives the enum Judge compares with the profile; a null missing list becomes
        // empty.
        return new OneCCapabilities(
            Id, OneCCompatibilityReport.ParseEdition(dto.Edition), configuration, package, Blank(dto.Platform),
            supported, reason, features, dto.Missing ?? [], OneCCapabilitiesSource.Reported);
    }

    /// <summary>GET, проверенный и разобранный в список — общая часть чтения справочников. 501 на этом адресе —
    /// не сбой системы, а запрет процедуры, которую база решила не давать: так и различается.</summary>
    private async Task<List<T>> GetListAsync<T>(string path, CancellationToken ct)
    {
        // For an unreleased adapter, every reference list is refused before any request is made.
        if (Profile.Status != OneCAdapterStatus.Released)
            throw new OneCNotSupportedException(NotReleased);

        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(path, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new OneCUnavailableException($"1С недоступна: {e.Message}", e);
        }

        using (response)
        {
            // An absent endpoint points the operator to the required package instead of reporting
            // an outage.
            if (response.StatusCode == HttpStatusCode.NotFound)
                throw new OneCNotSupportedException($"1С не отдает /{path}: нужен пакет {Profile.Package}");
            if (response.StatusCode == HttpStatusCode.NotImplemented)
            {
                // У запрета причина есть, и оператору она нужнее, чем «не поддерживается».
                var why = await ErrorMessageAsync(response, ct);
                throw new OneCNotSupportedException($"1С не поддерживается: {why}");
            }
            // Remaining non-success statuses, such as 500 or 401, are treated as the service being
            // unavailable.
            if (!response.IsSuccessStatusCode)
                throw new OneCUnavailableException($"1С ответила {(int)response.StatusCode} на /{path}");

            // A body of literal null yields an empty list rather than an error.
            try { return await response.Content.ReadFromJsonAsync<List<T>>(Json, ct) ?? []; }
            catch (JsonException e) { throw new OneCUnavailableException($"1С вернула не JSON на /{path}: {e.Message}", e); }
        }
    }

    /// <summary>Текст причины из ответа 1С, если он есть: {"error": ..., "message": ...}.</summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        // Falls back to the raw body when it is not JSON or when the JSON lacks a message, e.g.
        // {"error":"denied"} is returned whole.
        try { return JsonSerializer.Deserialize<ErrorDto>(text, Json)?.Message ?? text; }
        catch (JsonException) { return text; }
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes null and the rest is trimmed, e.g. " pcs "
    /// becomes "pcs".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Only Message is read, by ErrorMessageAsync.
    /// </summary>
    private sealed record ErrorDto(
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message);

    // Структура ответа СкладСкан — по образцу /capabilities из пакета (docs/1c/package.md).
    private sealed class CapabilitiesDto
    {
        [JsonPropertyName("contract")] public string? Contract { get; set; }
        [JsonPropertyName("package")] public PackageDto? Package { get; set; }
        [JsonPropertyName("configuration")] public ConfigurationDto? Configuration { get; set; }
        [JsonPropertyName("platform")] public string? Platform { get; set; }
        [JsonPropertyName("edition")] public string? Edition { get; set; }
        /// <summary>
        /// A missing supported field deserializes as false, so a database counts as unsupported
        /// unless it says otherwise.
        /// </summary>
        [JsonPropertyName("supported")] public bool Supported { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("features")] public FeaturesDto? Features { get; set; }
        [JsonPropertyName("missing")] public List<string>? Missing { get; set; }
    }

    private sealed class PackageDto
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("adapter")] public string? Adapter { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("contract")] public string? Contract { get; set; }
    }

    private sealed class ConfigurationDto
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("synonym")] public string? Synonym { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("vendor")] public string? Vendor { get; set; }
    }

    private sealed class FeaturesDto
    {
        /// <summary>
        /// Flags absent from the JSON deserialize as false.
        /// </summary>
        [JsonPropertyName("receiving")] public bool Receiving { get; set; }
        [JsonPropertyName("acceptance")] public bool Acceptance { get; set; }
        [JsonPropertyName("placement")] public bool Placement { get; set; }
        [JsonPropertyName("marking")] public bool Marking { get; set; }
        [JsonPropertyName("picking")] public bool Picking { get; set; }
        [JsonPropertyName("shipping")] public bool Shipping { get; set; }
        [JsonPropertyName("warehouses")] public bool Warehouses { get; set; }
        [JsonPropertyName("products")] public bool Products { get; set; }
        [JsonPropertyName("counterparties")] public bool Counterparties { get; set; }
        [JsonPropertyName("receiptSupplier")] public bool ReceiptSupplier { get; set; }
        [JsonPropertyName("productMeasures")] public bool ProductMeasures { get; set; }
        [JsonPropertyName("orders")] public bool Orders { get; set; }
    }

    // Реквизиты справочников — так, как их отдал пакет.
    private sealed class WarehouseDto
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
    }

    private sealed class ProductDto
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("gtin")] public string? Gtin { get; set; }
        [JsonPropertyName("unit")] public string? Unit { get; set; }
        [JsonPropertyName("markingCategory")] public string? MarkingCategory { get; set; }
        [JsonPropertyName("measures")] public MeasuresDto? Measures { get; set; }
    }
}
