using ZennoZo.Application.Signing;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Record equality also compares System, MayHaveBeenApplied and RetryAfter, not only the
/// constructor values.
/// </summary>
public sealed record RegulatoryError(
    RegulatoryErrorKind Kind,
    string Code,
    string Message,
    string? ProviderMessage = null)
{
    // Only transient failures are worth another attempt.
    public bool Retryable => Kind == RegulatoryErrorKind.Unavailable;

    // Provider-side auth failure: the user has to sign in again themselves.
    public const string AuthRequiredCode = "AUTH_REQUIRED";

    // Authenticated session, but the account has no right to act on this
    // object: a fresh sign-in won't cure it. Like AuthRequired this is a
    // well-known code on the Unauthorized kind.
    public const string ForbiddenCode = "FORBIDDEN";

    // Message the user sees when the token PIN is wrong.
    public const string PinInvalidMessage = "Неверный PIN токена — введите правильный и нажмите «Отправить снова».";

    // The token PIN is wrong: a fresh portal sign-in changes nothing, so this
    // is a dedicated Unauthorized code rather than AuthRequired.
    public static RegulatoryError PinInvalid(string system, string? signerMessage = null) => new(
        RegulatoryErrorKind.Unauthorized, PinInvalidCode, PinInvalidMessage, signerMessage) { System = system };

    public const string PinInvalidCode = "PIN_INVALID";

    // Expiry / revocation / not-yet-valid certificate reported by the signer.
    // Kind: Unauthorized (the user fixes it by replacing the certificate),
    // code = the signer's own code.
    public static RegulatoryError CertificateInvalid(string system, string code, string? signerMessage = null)
    {
        // Unknown signer codes get a generic reason but are still passed through unchanged as the
        // error Code.
        var reason = code switch
        {
            "CERTIFICATE_EXPIRED" => "срок действия истёк",
            "CERTIFICATE_REVOKED" => "сертификат отозван удостоверяющим центром",
            "CERTIFICATE_NOT_YET_VALID" => "срок действия ещё не начался",
            _ => "сертификат не действует"
        };
        return new(
            RegulatoryErrorKind.Unauthorized,
            code,
            "Сертификат КЭП недействителен: " + reason + ". Замените сертификат в настройках (или дождитесь начала его действия) и нажмите «Отправить снова».",
            signerMessage)
        { System = system };
    }

    /// <summary>
    /// AuthRequired, Forbidden, PinInvalid and CertificateInvalid all share the Unauthorized kind,
    /// so callers must tell them apart by Code.
    /// </summary>
    public static RegulatoryError AuthRequired(string system, string message, string? providerMessage = null) => new(
        RegulatoryErrorKind.Unauthorized, AuthRequiredCode, message, providerMessage)
    {
        System = system
    };

    public static RegulatoryError Forbidden(string system, string message, string? providerMessage = null) => new(
        RegulatoryErrorKind.Unauthorized, ForbiddenCode, message, providerMessage)
    {
        System = system
    };

    /// <summary>
    /// NotConfigured is never Retryable, and MayHaveBeenApplied keeps its default of false.
    /// </summary>
    public static RegulatoryError NotConfigured(string system, string message) => new(
        RegulatoryErrorKind.NotConfigured,
        "NOT_CONFIGURED",
        message)
    {
        System = system
    };

    /// <summary>
    /// The service could not be reached or the answer was lost: Unavailable, so it is retried; the
    /// caller sets MayHaveBeenApplied when the request may already have arrived.
    /// </summary>
    public static RegulatoryError NetworkFailure(string system, string? providerMessage = null) => new(
        RegulatoryErrorKind.Unavailable, "NETWORK", "Нет связи с сервисом: запрос не дошёл или ответ потерян.", providerMessage)
    {
        System = system
    };

    // Which integration produced the error.
    public string? System { get; init; }

    // False means the request provably never reached the operator; true when an
    // ambiguous response may have left a side effect, so a retry could duplicate it.
    public bool MayHaveBeenApplied { get; init; }

    // The server's own "try again later" hint, when it sent one.
    public TimeSpan? RetryAfter { get; init; }
}

/// <summary>
/// A result holds either a value or an error, and the private constructor keeps both from being
/// set.
/// </summary>
public sealed record RegulatoryResult<T>
{
    public T? Value { get; }
    public RegulatoryError? Error { get; }
    /// <summary>
    /// Success depends only on Error being null, so Ok(null) still succeeds, and Value may be null
    /// on success.
    /// </summary>
    public bool Succeeded => Error is null;

    private RegulatoryResult(T? value, RegulatoryError? error)
    {
        Value = value;
        Error = error;
    }

    public static RegulatoryResult<T> Ok(T? value) => new(value, null);
    public static RegulatoryResult<T> Fail(RegulatoryError error) => new(default, error);

    /// <summary>
    /// Returning a RegulatoryError from a method typed RegulatoryResult&lt;T&gt; becomes Fail;
    /// returning a T becomes Ok.
    /// </summary>
    public static implicit operator RegulatoryResult<T>(RegulatoryError error) => Fail(error);
    public static implicit operator RegulatoryResult<T>(T value) => Ok(value);
}

public sealed record ConnectionTestResult(
    string System,
    string Provider,
    bool Connected,
    DateTimeOffset CheckedAt,
    IReadOnlyList<string> Capabilities,
    IReadOnlyDictionary<string, string> Details,
    RegulatoryError? Error = null,
    IReadOnlyList<Signing.DiagnosticCheck>? Checks = null);

public sealed record RegulatoryParty(
    string Inn,
    string Name,
    string? Kpp = null,
    string? ExternalId = null);

public sealed record RegulatoryAddress(
    string? Text,
    string? ExternalId = null);
