/*
 * Every operation is forwarded to a user's tray through SignerDirectory as a SignerRequest. The
 * reply is then turned into the result the service expects. Listing asks every tray at once and
 * merges their certificate lists. The other calls first route by thumbprint and then send one
 * request to the tray picked by that route. Refused routes and missing replies become failed
 * results or failed diagnostics rather than exceptions. The one exception is listing, which throws
 * when no tray gives a usable answer.
 */
using System.Security.Cryptography;
using ZennoZo.Application.Signing;
using ZennoZo.Signing.CryptoPro;

namespace ZennoZo.Signing.Pipe;

/// <summary>
/// Подпись для службы через трей пользователя: запрос идёт по каналу в трей владельца сертификата
/// (<see cref="SignerDirectory"/>), полученная подпись проверяется до того, как уйдёт дальше.
/// К проверкам ключа добавляется своя — «tray-signer»: трей найден и ответил.
/// </summary>
public sealed class PipeSignatureProvider(SignerDirectory directory, ICmsVerifier? verifier) : ISignatureProvider
{
    /// <summary>
    /// Without an injected verifier a CmsVerifier is created, and this one instance checks every
    /// signature that comes back from a tray.
    /// </summary>
    private readonly ICmsVerifier _verifier = verifier ?? new CmsVerifier();

    public string Kind => SignatureKinds.Tray;

    /// <summary>Сертификаты всех треев с ключами; ни один трей не ответил — поставщик недоступен.</summary>
    public async Task<IReadOnlyList<SigningCertificate>> ListCertificatesAsync(CancellationToken ct = default)
    {
        var answers = await directory.AskAllAsync(Request("list"), ct);
        // An answer counts only when it is marked Verified and carries a certificate list. An
        // empty list still counts, so a tray with no certificates gives an empty result rather
        // than an exception.
        var answered = answers.Where(a => a.Verified && a.Response is { Certificates: not null }).ToList();
        if (answered.Count == 0)
        {
            // The message tells "no tray at all" (no answers) apart from "trays answered badly".
            // In the second case it lists each user with the transport problem, or else the tray's
            // own error.
            throw new SignatureProviderUnavailableException("SIGNER_UNAVAILABLE", answers.Count == 0
                ? "Нет запущенного трея подписи: войдите в Windows пользователем, у которого сертификат."
                : "Треи подписи не ответили: " + string.Join("; ", answers.Select(a =>
                    $"{a.UserName}: {a.Problem?.Message ?? a.Response?.Error}")));
        }

        // Each certificate is copied with the name of the user whose tray reported it, so later
        // calls can be told which session holds it.
        return answered
            .SelectMany(a => a.Response!.Certificates!.Select(c => c with { SessionUser = a.UserName }))
            .ToList();
    }

    public async Task<SigningCertificate?> GetCertificateAsync(string thumbprint, CancellationToken ct = default)
    {
        var route = await directory.RouteAsync(thumbprint, ct);
        // Any refusal from routing means the certificate is treated as unknown here, so the result
        // is null rather than an error.
        if (route.Result is not null) return null;
        var answer = await directory.SendAsync(route, Request("get") with { Thumbprint = Normalize(thumbprint) }, ct);
        return answer.Response?.Certificate is { } certificate ? certificate with { SessionUser = answer.UserName } : null;
    }

    /// <summary>
    /// The plain test never asks the tray to make a test signature.
    /// </summary>
    public Task<SignatureTestReport> TestAsync(string thumbprint, CancellationToken ct = default)
        => TestAsync(thumbprint, includeTestSignature: false, ct);

    public async Task<SignatureTestReport> TestAsync(string thumbprint, bool includeTestSignature, CancellationToken ct = default)
    {
        var normalized = Normalize(thumbprint);
        var route = await directory.RouteAsync(normalized, ct);
        // A refused route becomes a report with a single failed tray-signer check and no
        // certificate.
        if (route.Result is { } refused) return TrayFailed(normalized, refused.Message);

        var answer = await directory.SendAsync(route,
            Request("test") with { Thumbprint = normalized, IncludeTestSignature = includeTestSignature }, ct);
        // With no report, the reason is taken from the transport problem first, then the tray's
        // error text. If both are null, TrayFailed's default text is used.
        if (answer.Response?.Report is not { } report)
            return TrayFailed(normalized, answer.Problem?.Message ?? answer.Response?.Error);

        var tray = new DiagnosticCheck("tray-signer", "Трей подписи", true,
            $"трей пользователя {answer.UserName} ({answer.Response.ServerUser})");
        // The passing tray check is put first, ahead of the tray's own checks, and the reported
        // certificate is stamped with the session user.
        return report with
        {
            Checks = [tray, .. report.Checks],
            Certificate = report.Certificate is null ? null : report.Certificate with { SessionUser = answer.UserName }
        };
    }

    public async Task<SignatureResult> SignCmsAsync(string thumbprint, byte[] content, bool detached, CancellationToken ct = default)
    {
        var normalized = Normalize(thumbprint);
        var route = await directory.RouteAsync(normalized, ct);
        // Routing already expresses a refusal as a SignatureResult, so it is returned unchanged.
        if (route.Result is { } refused) return refused;

        // Along with the content the request carries its SHA-256 as upper-case hex and its length,
        // plus the current SigningPurpose.
        var answer = await directory.SendAsync(route, Request("sign") with
        {
            Thumbprint = normalized,
            Content = content,
            Detached = detached,
            Sha256 = Convert.ToHexString(SHA256.HashData(content)),
            Length = content.Length,
            Purpose = SigningPurpose.Current
        }, ct);
        if (answer.Problem is { } problem) return problem;
        if (answer.Response?.Result is not { } result)
            return SignatureResult.Fail(answer.Response?.ErrorCode ?? "SIGNING_FAILED",
                answer.Response?.Error ?? "Трей подписи не вернул подпись.");
        // Outcomes other than Signed are passed through as the tray gave them, without
        // verification.
        if (result.Outcome != SignatureOutcome.Signed) return result;
        if (result.Signature is null) return SignatureResult.Fail("SIGNING_FAILED", "Трей подписи вернул пустую подпись.");

        // Подпись из трея проверяется здесь: не тот сертификат или не то содержимое дальше не уходят.
        var verified = _verifier.Verify(result.Signature, content, detached, normalized);
        // On success a fresh Ok result holding only the signature is returned, so no other field
        // of the tray's result goes further. On failure the verifier's own result is returned.
        return verified.Outcome == SignatureOutcome.Signed ? SignatureResult.Ok(result.Signature) : verified;
    }

    /// <summary>
    /// Every request is stamped with SignerPipeServer.ProtocolVersion and carries only the
    /// operation name until the caller adds fields with "with".
    /// </summary>
    private static SignerRequest Request(string op) => new(SignerPipeServer.ProtocolVersion, op);

    private static string Normalize(string thumbprint) => SigningCertificates.Normalize(thumbprint);

    private static SignatureTestReport TrayFailed(string thumbprint, string? reason) =>
        new(thumbprint, false, [new DiagnosticCheck("tray-signer", "Трей подписи", false, reason ?? "трей подписи не ответил")], null);
}
