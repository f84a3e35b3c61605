using System.Text;
using System.Text.Json;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;

namespace ZennoZo.Adapters.ChestnyZnak.TrueApi;

internal sealed partial class TrueApiClient
{
    /// <summary>
    /// Срок токена, если в JWT нет exp: по публичному описанию True API токен действует 10 часов.
    /// </summary>
    private static readonly TimeSpan FallbackTokenLifetime = TimeSpan.FromHours(10);

    /// <summary>
    /// Вход: <c>GET auth/key</c> → присоединённая CMS-подпись строки <c>data</c> → <c>POST auth/simpleSignIn</c>.
    /// Каждый шаг даёт одну диагностическую проверку; ошибки классифицируются как у остальных вызовов.
    /// Формы запроса и ответа ({uuid, data} → {uuid, data: base64 CMS} → {token}) — по публичному описанию True API.
    /// </summary>
    private async Task<RegulatoryResult<CachedToken>> SignInAsync(
        ChestnyZnakOptions options, int attempt, CancellationToken ct, List<DiagnosticCheck>? steps)
    {
        // 1. Challenge.
        var key = await SendOnceAsync(new TrueApiCall(
            "auth.key", HttpMethod.Get, AuthKeyPath, Authenticated: false, Summary: "sign-in"), null, attempt, ct);
        var keyError = Failure(key, authentication: true);
        string? uuid = null, data = null;
        if (keyError is null)
        {
            try
            {
                using var document = JsonDocument.Parse(key.Value.Response.Body);
                uuid = Text(document.RootElement, "uuid");
                data = Text(document.RootElement, "data");
            }
            catch (JsonException) { }
            if (uuid is null || data is null)
                keyError = Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE", "auth/key returned no uuid and data.");
        }
        steps?.Add(new DiagnosticCheck(StepAuthKey, "Честный ЗНАК отвечает (/auth/key)", keyError is null,
            keyError is null ? null : keyError.Message + " (" + keyError.Code + ")"));
        if (keyError is not null) return keyError;

        // 2. Signature of the challenge, attached: the service reads data from the CMS itself.
        SignatureResult signed;
        using (SigningPurpose.Use("Честный ЗНАК: вход"))
            signed = await _signer.SignCmsAsync(options.NormalizedThumbprint, Encoding.UTF8.GetBytes(data!), detached: false, ct);
        var signError = SignatureErrors.ToRegulatoryError(signed, System);
        steps?.Add(new DiagnosticCheck(StepSignature, "Подпись получена", signError is null,
            signError is null ? _signer.Kind : signError.Message + " (" + signError.Code + ")"));
        if (signError is not null)
        {
            await AuditAsync(new { operation = "auth.sign", attempt, outcome = "signing-failed", signed.Code }, ct);
            return signError;
        }

        // 3. Sign-in.
        var body = JsonSerializer.Serialize(new { uuid, data = Convert.ToBase64String(signed.Signature!) });
        var signIn = await SendOnceAsync(new TrueApiCall(
            "auth.simpleSignIn", HttpMethod.Post, SignInPath, body, Authenticated: false, Idempotent: false,
            Summary: "sign-in"), null, attempt, ct);
        var signInError = Failure(signIn, authentication: true);
        string? token = null;
        if (signInError is null)
        {
            try
            {
                using var document = JsonDocument.Parse(signIn.Value.Response.Body);
                token = Text(document.RootElement, "token");
            }
            catch (JsonException) { }
            if (string.IsNullOrEmpty(token))
                signInError = Error(RegulatoryErrorKind.Unavailable, "INVALID_RESPONSE", "auth/simpleSignIn returned no token.");
        }
        var expiresAt = token is null ? default : JwtExpiry(token) ?? _clock.UtcNow + FallbackTokenLifetime;
        steps?.Add(new DiagnosticCheck(StepSignIn, "Вход выполнен (/auth/simpleSignIn)", signInError is null,
            signInError is null ? "токен до " + expiresAt.ToString("O") : signInError.Message + " (" + signInError.Code + ")"));
        if (signInError is not null) return signInError;

        // Identity is stamped by GetTokenAsync.
        return new CachedToken(token!, expiresAt, "");
    }

    /// <summary>The error of one sign-in request: transport failure or a non-2xx status.</summary>
    private static RegulatoryError? Failure(
        RegulatoryResult<(TrueApiResponse Response, TimeSpan? RetryAfter)> sent, bool authentication) =>
        !sent.Succeeded ? sent.Error
        : sent.Value.Response.Status is >= 200 and < 300 ? null
        : Classify(sent.Value.Response, authentication);
}
