/*
 * Wraps an HTTP API authenticated by an X-API-Key header. It publishes events, polls and confirms
 * incoming events, and uploads and downloads files, turning each outcome into a RegulatoryResult.
 * Every call goes through SendRawAsync, which builds the URL from the current options, applies a
 * per-request timeout, records whether a request body had started going out, classifies failures
 * into RegulatoryError values and writes an audit entry. PumpAsync feeds incoming events into an
 * in-memory journal that is guarded by one lock and deduplicated by id. RequestAsync publishes an
 * event, then pumps until a child event carrying the answer or an error appears in that journal.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Audit;

namespace ZennoZo.Adapters.Etrn.Astral;

/// <summary>
/// X-API-Key client of the платформа Астрал: клиент авторизуется напрямую ключом Астрал
/// и служит транспортом событий ЭТрН и файлов.
/// </summary>
internal sealed partial class AstralPlatformClient
{
    /// <summary>
    /// This tag goes on every error built here, both through Error and through the NetworkFailure,
    /// Forbidden and AuthRequired factories.
    /// </summary>
    public const string System = "etrn";

    /// <summary>Имя актора в журнале аудита приложения (не путать с аудитом Астрал).</summary>
    public const string AuditActor = "astral";

    /// <summary>Операция аудита вызова Астрал — отдельно от операций самого ЭТрН,
    /// чтобы в журнале было видно: событие сформировано локально, а не загружено из Астрал.</summary>
    public const string AuditAction = "etrn.astral.call";

    /// <summary>
    /// The options delegate is called again in each pump pass, wait loop and send, so a changed
    /// key, base address or timeout takes effect from the next call.
    /// </summary>
    private readonly Func<AstralOptions> _options;
    private readonly Func<string> _environment;
    private readonly HttpClient _http;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>Журнал событий Астрал: append-only, в порядке поступления.</summary>
    private readonly object _gate = new();
    /// <summary>
    /// Events are kept in arrival order, each stamped with a Seq one higher than the last. They are
    /// read and written only under _gate, and readers get copies.
    /// </summary>
    private readonly List<AstralEvent> _journal = [];
    /// <summary>
    /// Holds every event id ever absorbed, compared without regard to case, so an event delivered
    /// again by a recovery fetch or a later poll is dropped instead of being journaled twice.
    /// </summary>
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last Seq handed out; it starts at 0, so the first absorbed event gets Seq 1.
    /// </summary>
    private long _seq;
    /// <summary>
    /// Set only after the first successful fetch of unconfirmed events; until then, each PumpAsync
    /// begins with that fetch.
    /// </summary>
    private bool _recovered;

    public AstralPlatformClient(Func<AstralOptions> options, Func<string> environment,
        HttpClient http, IAuditLog audit, IClock clock)
    {
        _options = options;
        _environment = environment;
        _http = http;
        // Each request gets its own timeout from AstralOptions.TimeoutSeconds (plus the long-poll wait).
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Shared factory for provider errors. Callers set mayHaveBeenApplied to true when a request
    /// that is not idempotent may have taken effect despite the failure.
    /// </summary>
    public static RegulatoryError Error(RegulatoryErrorKind kind, string code, string message,
        string? providerMessage = null, bool mayHaveBeenApplied = false) =>
        new(kind, code, message, providerMessage) { System = System, MayHaveBeenApplied = mayHaveBeenApplied };

    // -- event journal ------------------------------------------------------

    /// <summary>Копия журнала в порядке поступления (Seq).</summary>
    public IReadOnlyList<AstralEvent> Journal
    {
        // Copied under the lock, so callers can enumerate the result while the pump keeps
        // appending.
        get { lock (_gate) return _journal.ToList(); }
    }

    /// <summary>Дочерние события: те, у кого parent == <paramref name="parent"/>.</summary>
    public IReadOnlyList<AstralEvent> ChildrenOf(string parent)
    {
        // Scans the whole journal. Events with no parent never match a non-null parent argument.
        lock (_gate) return _journal.Where(e => string.Equals(e.Parent, parent, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>One pump pass: a recovery poll the first time through, then a
    /// (possibly long) poll. Returns the number of newly absorbed events.</summary>
    public async Task<RegulatoryResult<int>> PumpAsync(bool longPoll, CancellationToken ct)
    {
        var added = 0;
        if (!_recovered)
        {
            // Первый проход: забираем полученные ранее, но не подтверждённые события.
            var recovery = await SendAsync("events.unconfirmed", HttpMethod.Get, "events/unconfirmed?limit=100",
                null, idempotent: true, ct);
            // A failed recovery returns before _recovered is set, so the next pass tries the
            // recovery fetch again.
            if (!recovery.Succeeded) return recovery.Error;
            added += await AbsorbAsync(recovery.Value, ct);
            _recovered = true;
        }

        var options = _options();
        // A long poll asks the server to hold the request for LongPollSeconds clamped to 10–600 (5
        // becomes 10, 900 becomes 600). A short poll waits 10 seconds. The same seconds go to
        // waitSeconds, so the local timeout covers the server-side hold.
        var seconds = longPoll ? Math.Clamp(options.LongPollSeconds, 10, 600) : 10;
        var poll = await SendAsync("events.poll", HttpMethod.Get,
            $"events?timeout={seconds}&limit=100", null, idempotent: true, ct, seconds);
        if (!poll.Succeeded) return poll.Error;
        added += await AbsorbAsync(poll.Value, ct);
        // Counts only ids that were new to _known, from both the recovery fetch and the poll.
        return added;
    }

    private async Task<int> AbsorbAsync(string body, CancellationToken ct)
    {
        // Parsing happens outside the lock; only the merge into the journal holds it.
        var parsed = ParseEvents(body);
        var fresh = new List<string>();
        lock (_gate)
        {
            // _known.Add returns false for an id already seen, so this filter both tests and
            // records each id. An id repeated within one body is also kept only once.
            foreach (var evt in parsed.Where(e => _known.Add(e.Id)))
            {
                // Parsed events carry Seq 0, and the with-copy stamps the next number: after 3
                // absorbed events, the next one gets 4.
                _journal.Add(evt with { Seq = ++_seq });
                fresh.Add(evt.Id);
            }
        }
        // Новые события подтверждаются сразу, до обработки. Пачками, ≤100 id.
        foreach (var batch in fresh.Chunk(100))
        {
            // The body is {"events_id": [...]}, with one JSON string per id, and it is sent
            // outside the lock. Chunk(100) splits 250 fresh ids into batches of 100, 100 and 50.
            var confirm = new JsonObject
            {
                ["events_id"] = new JsonArray(batch.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
            };
            await SendAsync("events.confirm", HttpMethod.Post, "events/confirm",
                Json(confirm), idempotent: true, ct);
        }
        return fresh.Count;
    }

    internal static IReadOnlyList<AstralEvent> ParseEvents(string body)
    {
        // An empty or whitespace body yields no events.
        if (string.IsNullOrWhiteSpace(body)) return Array.Empty<AstralEvent>();
        var root = JsonNode.Parse(body);
        // Accepts a bare array, or an object holding the array under "events" or "items". Any
        // other shape yields an empty list.
        var array = root as JsonArray ?? root?["events"] as JsonArray ?? root?["items"] as JsonArray;
        if (array is null) return Array.Empty<AstralEvent>();
        var list = new List<AstralEvent>();
        // Skips elements that are not objects, and objects lacking a non-empty id or code.
        foreach (var node in array.OfType<JsonObject>())
        {
            var id = node["id"]?.ToString();
            var code = node["code"]?.ToString();
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(code)) continue;
            // An absent or unparsable created value becomes DateTimeOffset.MinValue instead of
            // dropping the event.
            var created = DateTimeOffset.TryParse(node["created"]?.ToString(), out var c) ? c : DateTimeOffset.MinValue;
            // The stored event gets its own deep copy of data, with no shared nodes. Missing or
            // non-object data becomes an empty object. Seq stays 0 here and is assigned in
            // AbsorbAsync.
            var data = node["data"] as JsonObject ?? new JsonObject();
            list.Add(new AstralEvent(0, id, code, node["parent"]?.ToString(), created,
                (JsonObject)data.DeepClone()));
        }
        return list;
    }

    // -- events -------------------------------------------------------------

    public async Task<RegulatoryResult<string>> PublishAsync(string code, JsonObject data, string? parent, CancellationToken ct)
    {
        // Publishes one event inside {"events": [...]}, with consumer fixed to ["epd"]. Parent is
        // included only when given.
        var ev = new JsonObject
        {
            ["code"] = code,
            ["consumer"] = new JsonArray(JsonValue.Create("epd")!),
            ["data"] = data,
        };
        if (parent is not null) ev["parent"] = parent;
        var body = new JsonObject { ["events"] = new JsonArray(ev) };
        // Sent as not idempotent, so a network failure or timeout after the body started going out
        // comes back with MayHaveBeenApplied set.
        var response = await SendAsync("events.publish " + code, HttpMethod.Post, "events", Json(body), idempotent: false, ct);
        if (!response.Succeeded) return response.Error;
        var id = FirstId(response.Value);
        // A success response with no readable id still counts as an error, with MayHaveBeenApplied
        // set because the server accepted the request.
        return id is null
            ? Error(RegulatoryErrorKind.Unavailable, "ASTRAL_NO_EVENT_ID",
                "Астрал принял событие, но не вернул его идентификатор.", Short(response.Value), mayHaveBeenApplied: true)
            : id;
    }

    /// <summary>Publish + wait for the answer on this event's subtree. An error event
    /// in the subtree comes back as <see cref="RegulatoryError"/>.</summary>
    public async Task<RegulatoryResult<AstralEvent>> RequestAsync(string code, JsonObject data, string answerCode,
        CancellationToken ct)
    {
        var published = await PublishAsync(code, data, null, ct);
        if (!published.Succeeded) return published.Error;

        // Two limits bound the wait: a clock deadline of ResponseWaitSeconds (at least 1) and a
        // stopwatch cap 5 seconds longer. With 30, that is a 30 s deadline on the injected clock
        // and a 35 s real-time cap, so the loop ends even if that clock stands still.
        var deadline = _clock.UtcNow.AddSeconds(Math.Max(1, _options().ResponseWaitSeconds));
        var started = Stopwatch.StartNew();
        while (true)
        {
            // The journal is checked before any poll, so an answer that an earlier or concurrent
            // pump pass already absorbed is found at once.
            var children = ChildrenOf(published.Value);
            // Any child whose code ends in ".error" counts as an answer too. The first match in
            // journal order wins.
            var answer = children.FirstOrDefault(e =>
                e.Code == answerCode || e.Code.EndsWith(".error"));
            if (answer is not null)
                return answer.Code.EndsWith(".error")
                    ? AsyncError(answer)
                    : answer;

            if (_clock.UtcNow >= deadline || started.Elapsed > TimeSpan.FromSeconds(Math.Max(1, _options().ResponseWaitSeconds) + 5))
                return Error(RegulatoryErrorKind.Unavailable, "ASTRAL_NO_ANSWER",
                    $"Астрал не ответил на {code} вовремя.");

            // A short poll (10 s server wait) brings each iteration back to the deadline check. A
            // pump failure ends the request with that error.
            var pumped = await PumpAsync(false, ct);
            if (!pumped.Succeeded) return pumped.Error;
            // When a pass brought nothing new, the loop pauses 200 ms before checking again.
            if (pumped.Value == 0)
                await Task.Delay(TimeSpan.FromMilliseconds(200), ct);
        }
    }

    /// <summary>Событие ошибки в поддереве запроса: серверные — как временный сбой Астрал,
    /// остальные — по коду ошибки.</summary>
    public static RegulatoryError AsyncError(AstralEvent e)
    {
        // The error payload's own code and detail take precedence. The fallbacks are the event
        // code, then title, then the raw data JSON.
        var code = e.Str("code") ?? e.Code;
        var detail = e.Str("detail") ?? e.Str("title") ?? e.Data.ToJsonString();
        // Event codes starting with "server" (any case) become Unavailable, with the payload code
        // after the ASTRAL_ prefix. All other codes go through the code table in Classify.
        return e.Code.StartsWith("server", StringComparison.OrdinalIgnoreCase)
            ? Error(RegulatoryErrorKind.Unavailable, "ASTRAL_" + code,
                "Ошибка на стороне Астрал.", detail)
            : Classify(code, detail);
    }

    // -- files --------------------------------------------------------------

    public async Task<RegulatoryResult<string>> UploadAsync(string fileName, byte[] content, string mediaType, CancellationToken ct)
    {
        // FileTtlSeconds is clamped to 60–15552000 seconds before it goes into the query; 10
        // becomes 60. The upload is marked idempotent, so its failures never set
        // MayHaveBeenApplied.
        var options = _options();
        // Sends one multipart part named "file", carrying the given file name and media type.
        var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(content);
        part.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        form.Add(part, "file", fileName);
        // storage=standard: файл доступен всем абонентам Астрал
        // (односторонние сценарии, например ЭТрН).
        var response = await SendAsync("files.upload", HttpMethod.Post,
            $"files?storage=standard&ttl={Math.Clamp(options.FileTtlSeconds, 60, 15552000)}", form, idempotent: true, ct);
        if (!response.Succeeded) return response.Error;
        // The upload response may hold the id in any shape FirstId accepts.
        var id = FirstId(response.Value);
        return id is not null ? id : Error(RegulatoryErrorKind.Unavailable, "ASTRAL_NO_FILE_ID",
            "Астрал не вернул идентификатор файла.", Short(response.Value));
    }

    /// <summary>Connection check for «Связь с платформой»: a recovery poll is a
    /// genuine authorized request with a usable answer, sent without touching the
    /// pump state or the journal. Raw result — the check needs the provider code.</summary>
    public Task<RegulatoryResult<string>> PingAsync(CancellationToken ct) =>
        SendAsync("events.unconfirmed", HttpMethod.Get, "events/unconfirmed?limit=1", null, idempotent: true, ct);

    /// <summary>
    /// Returns the raw bytes without text decoding. The file id is percent-escaped so it stays a
    /// single path segment.
    /// </summary>
    public async Task<RegulatoryResult<byte[]>> DownloadAsync(string fileId, CancellationToken ct)
    {
        var response = await SendRawAsync("files.download", HttpMethod.Get, "files/" + Uri.EscapeDataString(fileId),
            null, idempotent: true, ct);
        return response.Succeeded ? response.Value! : response.Error;
    }

    // -- wire ---------------------------------------------------------------

    private async Task<RegulatoryResult<string>> SendAsync(string operation, HttpMethod method, string path,
        HttpContent? content, bool idempotent, CancellationToken ct, int waitSeconds = 0)
    {
        // Every text-returning call decodes the response body as UTF-8.
        var bytes = await SendRawAsync(operation, method, path, content, idempotent, ct, waitSeconds);
        return bytes.Succeeded ? Encoding.UTF8.GetString(bytes.Value!) : bytes.Error;
    }

    private async Task<RegulatoryResult<byte[]>> SendRawAsync(string operation, HttpMethod method, string path,
        HttpContent? content, bool idempotent, CancellationToken ct, int waitSeconds = 0)
    {
        var options = _options();
        // Trailing slashes on the base address are trimmed and exactly one is added, so ".../v1/"
        // plus "events" gives ".../v1/events".
        using var request = new HttpRequestMessage(method, EffectiveBaseUrl(options).TrimEnd('/') + "/" + path);
        // The key is sent as given, without header-format checks.
        request.Headers.TryAddWithoutValidation("X-API-Key", options.ApiKey);
        // SendTrackingContent knows when the body has started going out: after that a
        // non-idempotent request may already have been applied.
        var tracked = content is null ? null : new SendTrackingContent(content);
        request.Content = tracked;
        // A request with no body counts as sent; the flag only matters for requests that are not
        // idempotent.
        bool BodySent() => tracked?.Started ?? true;
        var stopwatch = Stopwatch.StartNew();
        HttpResponseMessage response;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The budget is TimeoutSeconds, or 30 when it is not positive, plus waitSeconds. With
            // TimeoutSeconds 15, a 60 s long poll may run 75 s. Because the source is linked to
            // ct, the caller can still cancel.
            timeout.CancelAfter(TimeSpan.FromSeconds((options.TimeoutSeconds > 0 ? options.TimeoutSeconds : 30) + waitSeconds));
            response = await _http.SendAsync(request, timeout.Token);
        }
        catch (HttpRequestException ex)
        {
            // The flag is set only for a request that is not idempotent and whose body had started
            // going out. The failure is audited before it is returned.
            var failure = RegulatoryError.NetworkFailure(System, ex.Message) with
            {
                MayHaveBeenApplied = !idempotent && BodySent(),
            };
            await AuditAsync(operation, method, path, null, stopwatch.ElapsedMilliseconds, failure.Code, ct);
            return failure;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, so this cancellation is the
            // local timeout. A cancellation by the caller propagates as an exception.
            var timeout = Error(RegulatoryErrorKind.Unavailable, "ASTRAL_HTTP_TIMEOUT",
                "Астрал не ответил: истёк таймаут запроса.", mayHaveBeenApplied: !idempotent && BodySent());
            await AuditAsync(operation, method, path, null, stopwatch.ElapsedMilliseconds, timeout.Code, ct);
            return timeout;
        }

        // The body is read for both success and failure, because classification needs the error
        // text.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        stopwatch.Stop();
        var status = (int)response.StatusCode;
        // Any 2xx status returns the bytes unchanged, including an empty body.
        if (response.IsSuccessStatusCode)
        {
            response.Dispose();
            await AuditAsync(operation, method, path, status, stopwatch.ElapsedMilliseconds, null, ct);
            return bytes;
        }

        // Retry-After is read before the response is disposed. The error body is decoded as UTF-8
        // for classification.
        var error = Classify(response.StatusCode, Encoding.UTF8.GetString(bytes), RetryAfterOf(response));
        response.Dispose();
        await AuditAsync(operation, method, path, status, stopwatch.ElapsedMilliseconds, error.Code, ct);
        return error;
    }

    /// <summary>«Retry-After» ответа как задержка: дельта-секунды либо дата (RFC 7231 §7.1.3).</summary>
    private static TimeSpan? RetryAfterOf(HttpResponseMessage response) => response.Headers.RetryAfter switch
    {
        { Delta: { } delta } => delta,
        { Date: { } date } => date - DateTimeOffset.UtcNow,
        _ => null,
    };

    /// <summary>
    /// Проброс «Retry-After» (RFC 7231 §7.1.3): задержка попадает в
    /// <see cref="RegulatoryError.RetryAfter"/>; «Retry-After: 0»
    /// и отсутствие заголовка дают null.
    /// </summary>
    internal static RegulatoryError Classify(HttpStatusCode status, string body, TimeSpan? retryAfter = null) =>
        ClassifyCore(status, body) with { RetryAfter = retryAfter > TimeSpan.Zero ? retryAfter : null };

    /// <summary>
    /// The checks run in a fixed order: 401 or code api4019, then 403, then 429 or any 5xx, then
    /// 409, then the code table, then a generic refusal. So a 500 whose body carries api4019 is
    /// still reported as a rejected key.
    /// </summary>
    private static RegulatoryError ClassifyCore(HttpStatusCode status, string body)
    {
        string? astralCode = null;
        string? detail = null;
        try
        {
            // Only a JSON object supplies code and detail (or title). A JSON array or scalar
            // leaves both null.
            if (JsonNode.Parse(body) is JsonObject root)
            {
                astralCode = root["code"]?.ToString();
                detail = root["detail"]?.ToString() ?? root["title"]?.ToString();
            }
        }
        catch (JsonException) { /* non-JSON error page: status code alone is enough */ }
        // With no usable detail, the body itself, cut to 300 characters, becomes the detail.
        detail ??= Short(body);

        if (status == HttpStatusCode.Unauthorized || astralCode == "api4019")
            return KeyNotAccepted(astralCode ?? ((int)status).ToString(), detail);

        if (status == HttpStatusCode.Forbidden)
            return RegulatoryError.Forbidden(System,
                $"Нет прав у ключа API Астрал (X-API-Key) на это действие (HTTP 403{(astralCode is null ? "" : $", {astralCode}")}). Повтор не поможет, пока права не выданы.", detail);

        // The error code is ASTRAL_ plus the provider code, or else the numeric status. A 503 with
        // no code gives ASTRAL_503.
        if (status == HttpStatusCode.TooManyRequests || (int)status >= 500)
            return Error(RegulatoryErrorKind.Unavailable, "ASTRAL_" + (astralCode ?? ((int)status).ToString()),
                "Астрал временно недоступен.", detail);

        // A 409 is a refusal, never a temporary failure, so callers do not resend.
        if (status == HttpStatusCode.Conflict)
            return Error(RegulatoryErrorKind.Refused, "ASTRAL_" + (astralCode ?? "409"),
                "Астрал: такой документ уже отправлен (повтор).", detail);

        // Other statuses, such as 400 or 422, go through the code table when the body named a
        // code. Otherwise they become ASTRAL_ plus the status.
        return astralCode is not null ? Classify(astralCode, detail)
            : Error(RegulatoryErrorKind.Refused, $"ASTRAL_{(int)status}", "Астрал отклонил запрос.", detail);
    }

    /// <summary>Ключ API не принят: требуется вход с подсказкой проверить ключ в настройках.</summary>
    private static RegulatoryError KeyNotAccepted(string astralCode, string? detail) =>
        RegulatoryError.AuthRequired(System,
            $"Нужен вход: Астрал не принял ключ API (X-API-Key, {astralCode}) — проверьте ключ в «Настройка → ЭТрН».", detail);

    /// <summary>
    /// Arms are tested in order, so the listed codes win over the "5009" suffix rule. Codes ending
    /// in 5009 are Unavailable, and any other code is Refused with ASTRAL_ plus the code.
    /// </summary>
    internal static RegulatoryError Classify(string code, string? detail) => code switch
    {
        "api4019" => KeyNotAccepted(code, detail),
        "epd40013" => Error(RegulatoryErrorKind.Refused, "ASTRAL_SIGNATURE_INVALID",
            "Астрал: подпись не прошла проверку.", detail),
        "epd4041" => Error(RegulatoryErrorKind.Refused, "ASTRAL_SIGNER_NOT_FOUND",
            "Астрал: подписант или сертификат не найден.", detail),
        "epd4061" => Error(RegulatoryErrorKind.Refused, "ASTRAL_SIGNING_DECLINED", "Подписание отклонено.", detail),
        "epd4081" => Error(RegulatoryErrorKind.Refused, "ASTRAL_SIGNING_EXPIRED", "Срок подписания истёк.", detail),
        "epd4221" => Error(RegulatoryErrorKind.Refused, "ASTRAL_FORMAT_CHECK_FAILED",
            "Документ не прошёл форматно-логический контроль (ФЛК).", detail),
        "epd40021" or "epd40022" => Error(RegulatoryErrorKind.Refused, "ASTRAL_PARENT_INVALID",
            "Астрал: нет или неверно указано родительское событие.", detail),
        var c when c.EndsWith("5009") =>
            Error(RegulatoryErrorKind.Unavailable, "ASTRAL_" + c, "Внутренняя ошибка Астрал.", detail),
        var c => Error(RegulatoryErrorKind.Refused, "ASTRAL_" + c, "Астрал отклонил запрос.", detail),
    };

    /// <summary>
    /// Returns null on unparsable JSON instead of throwing. Callers turn that null into an error.
    /// </summary>
    private static string? FirstId(string body)
    {
        try
        {
            var node = JsonNode.Parse(body);
            // Takes the first element of a top-level array, or of an events, events_id or files
            // array. Any other object is used as is.
            JsonNode? first = node switch
            {
                JsonArray array => array.FirstOrDefault(),
                JsonObject obj when obj["events"] is JsonArray events => events.FirstOrDefault(),
                JsonObject obj when obj["events_id"] is JsonArray ids => ids.FirstOrDefault(),
                JsonObject obj when obj["files"] is JsonArray files => files.FirstOrDefault(),
                JsonObject obj => obj,
                _ => null,
            };
            // An object element yields its id property and a scalar yields its text. Anything else
            // gives null.
            return first is JsonObject firstObj ? firstObj["id"]?.ToString() : first is JsonValue value ? value.ToString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Serializes the node to a UTF-8 application/json body.
    /// </summary>
    private static StringContent Json(JsonNode node) =>
        new(node.ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// A 450-character body becomes its first 300 characters plus an ellipsis.
    /// </summary>
    private static string Short(string body) => body.Length > 300 ? body[..300] + "…" : body;

    /// <summary>Записывает вызов Астрал в журнал аудита; успешные опросы очереди не пишутся.</summary>
    private Task AuditAsync(string operation, HttpMethod method, string path, int? status, long ms, string? failure,
        CancellationToken ct)
    {
        // Успешные опросы очереди идут непрерывным long-poll'ом: в журнал попадают
        // только остальные вызовы и ошибки.
        var poll = status is >= 200 and < 300 &&
            operation is "events.poll" or "events.confirm" or "events.unconfirmed";
        // Successful poll, confirm and unconfirmed calls are skipped, which includes PingAsync.
        // Everything else, and every failure, is written with the status or error code.
        // CancellationToken.None lets the entry be written even after the caller cancels.
        return poll ? Task.CompletedTask
            : _audit.WriteAsync(new AuditEvent(_clock.UtcNow, AuditActor, AuditAction, null,
            $"{operation}: {method} /{path} → {status?.ToString() ?? failure} ({ms} мс)"), CancellationToken.None);
    }

    /// <summary>Фиксирует, что тело запроса начало уходить в сеть: после этого
    /// неидемпотентный запрос мог быть применён на стороне Астрал.</summary>
    private sealed class SendTrackingContent : HttpContent
    {
        /// <summary>
        /// Wraps the caller's content so that the start of serialization can be observed.
        /// </summary>
        private readonly HttpContent _inner;

        public SendTrackingContent(HttpContent inner)
        {
            _inner = inner;
            // Headers are copied so that Content-Type and similar values from the inner content
            // appear on the wire.
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        /// <summary>
        /// Read by SendRawAsync after a failure; it stays false if the transport never began
        /// writing the body.
        /// </summary>
        public bool Started { get; private set; }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // The flag is set before copying, so a body that fails partway through still counts as
            // started.
            Started = true;
            await _inner.CopyToAsync(stream);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context,
            CancellationToken cancellationToken)
        {
            Started = true;
            await _inner.CopyToAsync(stream, cancellationToken);
        }

        protected override bool TryComputeLength(out long length)
        {
            // A length is reported only when the inner content knows it. Otherwise HttpClient
            // sends without a declared length.
            if (_inner.Headers.ContentLength is { } size)
            {
                length = size;
                return true;
            }
            length = 0;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the wrapper also disposes the wrapped content, so disposing the request
            // releases both.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
