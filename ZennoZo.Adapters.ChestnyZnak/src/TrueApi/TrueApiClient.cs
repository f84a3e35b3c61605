/*
 * Sends Честный ЗНАК HTTP calls through one retry loop. SendAsync gets a bearer token from
 * GetTokenAsync when the call needs one, sends one attempt through SendOnceAsync, and then decides
 * from the status or transport error whether to return, sign in again once, back off and retry, or
 * give up. One cached token is shared by all callers, keyed by base URI, thumbprint and ИНН, and
 * sign-ins are serialized behind a one-slot semaphore. Classify maps failed responses to
 * RegulatoryError kinds and codes. Each attempt that gets an answer, times out or fails at the
 * network writes one audit event, and a failed audit write is swallowed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Audit;

namespace ZennoZo.Adapters.ChestnyZnak.TrueApi;

/// <summary>
/// The Честный ЗНАК transport. Every call the feature makes goes through <see cref="SendAsync"/>:
/// the bearer token, one recovery from a 401, bounded retries, a timeout, cancellation, and one
/// audit event per request.
/// </summary>
internal sealed partial class TrueApiClient
{
    public const string System = "chestny-znak";
    public const string AuditActor = "chestny-znak";
    public const string AuditAction = "integration.chestny-znak.call";

    internal const string StepAuthKey = "auth-key";
    internal const string StepSignature = "signature";
    internal const string StepSignIn = "sign-in";

    private static readonly JsonSerializerOptions AuditJson = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private const string AuthKeyPath = "api/v3/true-api/auth/key";
    private const string SignInPath = "api/v3/true-api/auth/simpleSignIn";
    /// <summary>
    /// Caps only the computed exponential delay; a server Retry-After is capped separately at 30 s
    /// in Backoff.
    /// </summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A factory read again on every call, so changed settings apply from the next operation or
    /// attempt.
    /// </summary>
    private readonly Func<ChestnyZnakOptions> _options;
    private readonly HttpClient _http;
    private readonly ISignatureProvider _signer;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>
    /// One slot: only one sign-in runs at a time, and concurrent token requests queue behind it.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);
    /// <summary>
    /// Injectable wait, so tests can run retries without real delays; it defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Shared cache, read without the lock on the fast path, replaced only inside _authGate and
    /// cleared by Invalidate.
    /// </summary>
    private CachedToken? _token;

    public TrueApiClient(
        Func<ChestnyZnakOptions> options,
        HttpClient http,
        ISignatureProvider signer,
        IAuditLog audit,
        IClock clock,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _options = options;
        _http = http;
        _signer = signer;
        _audit = audit;
        _clock = clock;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>The cached token, for tests.</summary>
    internal CachedToken? Token => _token;

    /// <summary>
    /// A token counts only for the base URI, thumbprint and ИНН it was obtained with; changing any
    /// of them makes the cached token miss.
    /// </summary>
    private static string Identity(ChestnyZnakOptions options) =>
        $"{options.ResolveBaseUri()}|{options.NormalizedThumbprint}|{options.Inn}";

    public static RegulatoryError Error(RegulatoryErrorKind kind, string code, string message, string? providerMessage = null) =>
        new(kind, code, message, providerMessage) { System = System };

    // ------------------------------------------------------------- requests

    public async Task<RegulatoryResult<TrueApiResponse>> SendAsync(TrueApiCall call, CancellationToken ct)
    {
        var options = _options();
        // At least one attempt even when MaxAttempts is zero or negative.
        var attempts = Math.Max(1, options.MaxAttempts);
        var renewed = false;

        for (var attempt = 1; ; attempt++)
        {
            string? token = null;
            if (call.Authenticated)
            {
                // Returns the cached token unless it is near expiry or the identity changed, in
                // which case a sign-in runs.
                var got = await GetTokenAsync(forceNew: false, ct);
                if (!got.Succeeded) return got.Error;
                token = got.Value.Value;
            }

            var sent = await SendOnceAsync(call, token, attempt, ct);

            RegulatoryError error;
            TimeSpan? retryAfter = null;
            if (sent.Succeeded)
            {
                var (response, after) = sent.Value;
                var status = response.Status;
                // AlsoAccept lets a caller take specific non-2xx statuses as a normal response and
                // inspect them itself.
                if (status is >= 200 and < 300 || call.AlsoAccept?.Contains(response.Status) == true)
                    return response;

                // 401: spend the one recovery this operation is allowed, then either rerun or stop.
                if (response.Status == 401 && call.Authenticated && !renewed)
                {
                    // Only the first 401 triggers a fresh sign-in; a second 401 falls through to
                    // Classify and becomes an auth-required error.
                    renewed = true;
                    Invalidate();
                    attempt--; // the recovery is not one of the MaxAttempts
                    continue;
                }

                // authentication is false because this is a business call, so 400 and 403 map to
                // refusal and forbidden rather than SIGN_IN_REJECTED.
                error = Classify(response, authentication: false);
                retryAfter = after;
            }
            else error = sent.Error;

            // Non-idempotent calls are retried only on RATE_LIMITED; any other retryable error is
            // returned at once.
            var retryable = call.Idempotent || error.Code == "RATE_LIMITED";
            // With MaxAttempts 3, attempts 1 and 2 wait and retry, and attempt 3 returns its
            // error.
            if (!error.Retryable || !retryable || attempt >= attempts)
                return error;

            // retryAfter is set only from an HTTP answer; timeouts and network errors always use
            // exponential backoff.
            await _delay(Backoff(options, attempt, retryAfter), ct);
        }
    }

    /// <summary>
    /// Drops the cached token without a network call.
    /// </summary>
    public void Invalidate() => _token = null;

    /// <summary>
    /// The single-flight token path: one sign-in runs at a time; everyone else waits for it and
    /// reuses the result. With <paramref name="forceNew"/> the cache is ignored.
    /// </summary>
    public async Task<RegulatoryResult<CachedToken>> GetTokenAsync(
        bool forceNew, CancellationToken ct, List<DiagnosticCheck>? steps = null)
    {
        var options = _options();
        var identity = Identity(options);
        // The token is treated as expired margin seconds early: with ExpiresAt 12:00 and a margin
        // of 60, it is renewed from 11:59.
        var margin = TimeSpan.FromSeconds(Math.Max(0, options.TokenRefreshMarginSeconds));

        if (!forceNew)
        {
            var cached = _token;
            if (cached is not null && cached.Identity == identity && _clock.UtcNow < cached.ExpiresAt - margin)
                return cached;
        }

        // The second check after entering the gate reuses a token that another caller signed in
        // while this one waited.
        await _authGate.WaitAsync(ct);
        try
        {
            if (!forceNew)
            {
                var again = _token;
                if (again is not null && again.Identity == identity && _clock.UtcNow < again.ExpiresAt - margin)
                    return again;
            }

            var attempts = Math.Max(1, options.MaxAttempts);
            for (var attempt = 1; ; attempt++)
            {
                // Cleared on every attempt, so the caller's diagnostics describe only the last
                // sign-in attempt.
                steps?.Clear();
                var result = await SignInAsync(options, attempt, ct, steps);

                if (result.Succeeded)
                {
                    // Stamps the identity computed before the sign-in, so later lookups compare
                    // against these options.
                    _token = result.Value with { Identity = identity };
                    return _token;
                }
                // WAITING_FOR_SIGNATURE is returned without retrying, even when it is marked
                // retryable.
                if (!result.Error.Retryable || result.Error.Code == "WAITING_FOR_SIGNATURE" || attempt >= attempts)
                    return result;

                await _delay(Backoff(options, attempt, null), ct);
            }
        }
        finally { _authGate.Release(); }
    }

    // --------------------------------------------------------------- wire

    private async Task<RegulatoryResult<(TrueApiResponse Response, TimeSpan? RetryAfter)>> SendOnceAsync(
        TrueApiCall call, string? token, int attempt, CancellationToken ct)
    {
        var options = _options();
        // Resolved relative to the base URI under standard URI rules, so the base's last path
        // segment is kept only if the base ends with '/'.
        var uri = new Uri(options.ResolveBaseUri(), call.Path);

        using var request = new HttpRequestMessage(call.Method, uri);
        request.Headers.Accept.ParseAdd("*/*");
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (call.JsonBody is not null)
            request.Content = new StringContent(call.JsonBody, UTF8Encoding.UTF8, "application/json");

        // The linked source fires on either caller cancellation or the timeout; the catch filter
        // below tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is never shorter than 1 s, even if TimeoutSeconds is zero or negative.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSeconds)));
        var watch = Stopwatch.StartNew();

        try
        {
            // ResponseContentRead buffers the whole body before returning, so slow bodies also
            // count against the timeout.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token);
            var body = await response.Content.ReadAsStringAsync(timeout.Token);
            var status = (int)response.StatusCode;
            // Only the delta form of Retry-After is used; the date form yields null here.
            var retryAfter = response.Headers.RetryAfter?.Delta;

            await AuditAsync(new
            {
                operation = call.Operation, method = call.Method.Method, path = call.Path,
                attempt, status, ms = watch.ElapsedMilliseconds,
                outcome = status is >= 200 and < 300 ? "ok" : "http-error",
                summary = call.Summary,
                providerMessage = status is >= 200 and < 300 ? null : Truncate(ProviderMessage(body)),
            }, ct);

            // Non-2xx statuses are still returned as success here; SendAsync decides whether they
            // are errors.
            return (new TrueApiResponse(status, body), retryAfter);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired while the caller's token is still live; a caller
            // cancellation propagates without an audit event.
            await AuditAsync(new
            {
                operation = call.Operation, method = call.Method.Method, path = call.Path,
                attempt, ms = watch.ElapsedMilliseconds, outcome = "timeout", summary = call.Summary,
            }, ct);
            return Error(RegulatoryErrorKind.Unavailable, "TIMEOUT", $"Честный ЗНАК did not answer within {options.TimeoutSeconds} s.");
        }
        catch (HttpRequestException ex)
        {
            await AuditAsync(new
            {
                operation = call.Operation, method = call.Method.Method, path = call.Path,
                attempt, ms = watch.ElapsedMilliseconds, outcome = "network-error",
                summary = call.Summary, providerMessage = Truncate(ex.Message),
            }, ct);
            return Error(RegulatoryErrorKind.Unavailable, "NETWORK", "Честный ЗНАК could not be reached.", ex.Message);
        }
    }

    // ----------------------------------------------------- classification

    internal static RegulatoryError Classify(TrueApiResponse response, bool authentication)
    {
        // The authentication flag turns 400 and 403 into SIGN_IN_REJECTED for sign-in calls; 401
        // maps the same way either way.
        var message = ProviderMessage(response.Body);
        // Statuses are matched in order: 408 and 429 are unavailable, any status of 500 or more is
        // PROVIDER_ERROR, and anything unlisted, such as 409, is REJECTED.
        return response.Status switch
        {
            400 => authentication
                ? Error(RegulatoryErrorKind.Unauthorized, "SIGN_IN_REJECTED", "Честный ЗНАК rejected the sign-in (signature, certificate, ИНН or user rights).", message)
                : Error(RegulatoryErrorKind.Refused, "REJECTED", "Честный ЗНАК refused the request (HTTP 400).", message),
            401 => RegulatoryError.AuthRequired(System,
                "Нужен вход: Честный ЗНАК не принял токен и после повторного входа — проверьте сертификат, ИНН и права пользователя в «Настройка → Честный ЗНАК».",
                message),
            403 => authentication
                ? Error(RegulatoryErrorKind.Unauthorized, "SIGN_IN_REJECTED", "Честный ЗНАК rejected the sign-in (signature, certificate, ИНН or user rights).", message)
                : RegulatoryError.Forbidden(System,
                    "Нет прав у пользователя Честного ЗНАКа: нет договора по товарной группе или роль пользователя этого не разрешает. Повтор не поможет, пока права не выданы.",
                    message),
            404 => Error(RegulatoryErrorKind.Refused, "NOT_FOUND", "Честный ЗНАК has no such object.", message),
            405 or 406 or 407 or 402 => Error(RegulatoryErrorKind.Refused, "REJECTED", $"Честный ЗНАК refused the request (HTTP {response.Status}).", message),
            408 => Error(RegulatoryErrorKind.Unavailable, "TIMEOUT", "Честный ЗНАК timed out.", message),
            429 => Error(RegulatoryErrorKind.Unavailable, "RATE_LIMITED", "Too many requests to Честный ЗНАК; slowed down.", message),
            >= 500 => Error(RegulatoryErrorKind.Unavailable, "PROVIDER_ERROR", $"Честный ЗНАК failed internally (HTTP {response.Status}).", message),
            _ => Error(RegulatoryErrorKind.Refused, "REJECTED", $"Честный ЗНАК refused the request (HTTP {response.Status}).", message),
        };
    }

    /// <summary>The provider's own words — first object of an array body, or the raw text.</summary>
    internal static string? ProviderMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // A body that is not JSON is returned as trimmed text, cut to 300 characters.
        try
        {
            using var document = JsonDocument.Parse(body);
            var element = document.RootElement;
            // An empty array stays an array and yields null on the next check.
            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() > 0) element = element[0];
            if (element.ValueKind != JsonValueKind.Object) return null;
            // Takes the first of these keys that holds a string, number or boolean, in this order
            // of precedence.
            return Text(element, "error_message") ?? Text(element, "errorMessage") ?? Text(element, "message") ?? Text(element, "description");
        }
        catch (JsonException) { return Truncate(body.Trim()); }
    }

    /// <summary>
    /// Numbers and booleans come back as their raw JSON text; objects, arrays and null give null.
    /// </summary>
    internal static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(), _ => null }
            : null;

    private static TimeSpan Backoff(ChestnyZnakOptions options, int attempt, TimeSpan? retryAfter)
    {
        // A positive Retry-After wins over the computed delay and is capped at 30 s.
        if (retryAfter is { } after && after > TimeSpan.Zero) return after < TimeSpan.FromSeconds(30) ? after : TimeSpan.FromSeconds(30);
        var baseMs = Math.Max(0, options.RetryBaseDelayMilliseconds);
        // With a 500 ms base: attempt 1 waits 500 ms plus 0–250 ms of jitter, attempt 2 waits 1000
        // ms plus jitter, and so on up to the 10 s cap; a 0 base gives no delay.
        var ms = baseMs * Math.Pow(2, attempt - 1) + Random.Shared.Next(0, baseMs / 2 + 1);
        var delay = TimeSpan.FromMilliseconds(ms);
        return delay < MaxDelay ? delay : MaxDelay;
    }

    /// <summary>exp from the JWT payload — a convenience for the session expiry, never a secret.</summary>
    private static DateTimeOffset? JwtExpiry(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            // The JWT payload is base64url, so it is mapped to base64 and padded to a multiple of
            // 4, for example length 10 gets 2 '=' characters.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            // exp is read as Unix seconds; a missing or non-integer exp gives null.
            return document.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var unix)
                ? DateTimeOffset.FromUnixTimeSeconds(unix)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    /// <summary>
    /// Keeps at most 300 characters and marks the cut with an ellipsis.
    /// </summary>
    private static string? Truncate(string? s) => s is null ? null : s.Length > 300 ? s[..300] + "…" : s;

    internal async Task AuditAsync(object details, CancellationToken ct)
    {
        try
        {
            var evidence = JsonSerializer.Serialize(details, AuditJson);
            // Written with CancellationToken.None, so a cancelled caller does not lose the audit
            // record of a finished attempt.
            await _audit.WriteAsync(
                new AuditEvent(_clock.UtcNow, AuditActor, AuditAction, null, evidence), CancellationToken.None);
        }
        catch (Exception)
        {
            // Evidence only: an unwritable trail never fails the request.
        }
    }

    /// <summary>
    /// Identity is filled in by GetTokenAsync and compared on every cache lookup.
    /// </summary>
    internal sealed record CachedToken(string Value, DateTimeOffset ExpiresAt, string Identity);
}
