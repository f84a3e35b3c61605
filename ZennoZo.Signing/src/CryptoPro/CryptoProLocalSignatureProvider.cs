/*
 * Looks a certificate up by normalised thumbprint across the configured stores, then signs with
 * it, describes it or runs diagnostic checks on it. Each public method picks the engine for the
 * current strategy through Engine. Every certificate opened is disposed before the method returns.
 * Signing failures come back as results, never exceptions: a SigningFailureException supplies its
 * prepared result, and a CryptographicException is classified by HResult. TestAsync marks each
 * check as passed, failed or skipped, and tries a real signature only when no check above it
 * failed.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Подпись здесь же, в процессе: сертификаты — из хранилищ X509 по <see cref="SigningOptions.EffectiveStores"/>,
/// CMS — выбранной стратегией (<see cref="SigningStrategy.CryptoApi"/> — <see cref="CryptoApiCms"/>,
/// <see cref="SigningStrategy.Csptest"/> — утилита csptest через <see cref="CsptestCms"/>).
/// Настройки и время читаются делегатами при каждом вызове.
/// </summary>
public sealed class CryptoProLocalSignatureProvider : ISignatureProvider
{
    private readonly Func<SigningOptions> _options;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// When null, the CryptoApi strategy builds a fresh CryptoApiCms per call from the current PIN
    /// settings; when set, it replaces that engine, and TestAsync then raises no GOST warning.
    /// </summary>
    private readonly ICmsEngine? _engine;
    private readonly ICryptoProEnvironment _environment;

    /// <param name="engine">Движок CryptoApi вместо <see cref="CryptoApiCms"/>; <c>null</c> — он.</param>
    /// <param name="environment">Сведения о КриптоПро; <c>null</c> — <see cref="CryptoProEnvironment"/>.</param>
    public CryptoProLocalSignatureProvider(Func<SigningOptions> options, Func<DateTimeOffset> now,
        ICmsEngine? engine = null, ICryptoProEnvironment? environment = null)
    {
        _options = options;
        _now = now;
        _engine = engine;
        _environment = environment ?? new CryptoProEnvironment();
    }

    public string Kind => SignatureKinds.CryptoPro;

    public Task<IReadOnlyList<SigningCertificate>> ListCertificatesAsync(CancellationToken ct = default)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<SigningCertificate>();
        foreach (var store in _options().EffectiveStores)
        {
            foreach (var certificate in Read(store))
            {
                // Every certificate read is disposed once described, duplicates included; only
                // descriptions leave this method.
                using (certificate)
                {
                    // Один сертификат в обоих хранилищах показывается раз — из первого по порядку.
                    var described = SigningCertificates.Describe(certificate, store, Environment.UserName);
                    if (seen.Add(described.Thumbprint)) list.Add(described);
                }
            }
        }

        return Task.FromResult<IReadOnlyList<SigningCertificate>>(list);
    }

    public Task<SigningCertificate?> GetCertificateAsync(string thumbprint, CancellationToken ct = default)
    {
        var found = Find(thumbprint, _options());
        if (found is not { } f) return Task.FromResult<SigningCertificate?>(null);
        // Find hands over ownership of the certificate, which is disposed once its description is
        // built.
        using (f.Certificate)
            return Task.FromResult<SigningCertificate?>(SigningCertificates.Describe(f.Certificate, f.Store, Environment.UserName));
    }

    /// <summary>Проверка без пробной подписи: только хранилище и ключ, без окна PIN.</summary>
    public Task<SignatureTestReport> TestAsync(string thumbprint, CancellationToken ct = default)
        => TestAsync(thumbprint, includeTestSignature: false, ct);

    public async Task<SignatureTestReport> TestAsync(string thumbprint, bool includeTestSignature, CancellationToken ct = default)
    {
        var options = _options();
        var normalized = SigningCertificates.Normalize(thumbprint);
        var checks = new List<DiagnosticCheck>();
        var found = Find(normalized, options);
        if (found is not { } f)
        {
            // A missing certificate carries the same text SignCmsAsync would fail with, and each
            // later check is added as skipped, so the report still lists the full set with Ok
            // false.
            checks.Add(new DiagnosticCheck("certificate", "Сертификат найден", false, NotFound(normalized, options).Message));
            foreach (var (key, title) in new[]
                     {
                         ("private-key", "Закрытый ключ доступен"), ("certificate-valid", "Сертификат действует"),
                         ("algorithm", "Алгоритм ключа"), ("cryptopro", "КриптоПро CSP"),
                         ("cryptopro-license", "Лицензия КриптоПро"), ("token", "Носитель ключа")
                     })
                checks.Add(new DiagnosticCheck(key, title, false, "сертификат не найден", true));
            return new SignatureTestReport(normalized, false, checks, null);
        }

        using var certificate = f.Certificate;
        var summary = SigningCertificates.Describe(certificate, f.Store, Environment.UserName);
        checks.Add(new DiagnosticCheck("certificate", "Сертификат найден", true, $"{f.Store}: {summary.Subject}"));

        var engine = Engine(options);
        string? keyProblem = null;
        try
        {
            // CsptestEngine only checks that a private key is attached; other engines run their
            // own probe.
            engine.ProbePrivateKey(certificate);
        }
        catch (SigningFailureException ex)
        {
            keyProblem = ex.Result.Message;
        }
        catch (CryptographicException ex)
        {
            // Raw CryptoAPI errors get the same classified message that signing would give.
            keyProblem = CryptoApiCms.Classify(ex.HResult, ex.Message).Message;
        }
        checks.Add(new DiagnosticCheck("private-key", "Закрытый ключ доступен", keyProblem is null,
            keyProblem ?? $"ключ открывается ({engine.Name})"));

        var now = _now();
        // Not-yet-valid and expired certificates get different texts; a valid one shows its end
        // date.
        checks.Add(new DiagnosticCheck("certificate-valid", "Сертификат действует", summary.IsValidAt(now),
            now < summary.NotBefore ? $"срок действия начнётся {summary.NotBefore:dd.MM.yyyy}"
            : now > summary.NotAfter ? $"срок действия истёк {summary.NotAfter:dd.MM.yyyy}"
            : $"до {summary.NotAfter:dd.MM.yyyy}"));

        var gost = SigningCertificates.IsGost(certificate);
        // The GOST 2001 check comes first, so such a certificate is refused under every strategy;
        // a GOST key under CryptoApi fails only when no engine was injected.
        var algorithmProblem = certificate.PublicKey.Oid.Value == SigningCertificates.Gost2001Oid
            ? "ГОСТ Р 34.10-2001 больше не принимается — нужен сертификат ГОСТ Р 34.10-2012."
            : gost && options.Strategy == SigningStrategy.CryptoApi && _engine is null
                ? "Движок CryptoApi (.NET) не подписывает ГОСТ — выберите Signing:Strategy = Csptest."
                : null;
        checks.Add(new DiagnosticCheck("algorithm", "Алгоритм ключа", algorithmProblem is null,
            algorithmProblem ?? summary.KeyAlgorithm));

        var info = _environment.DescribeCryptoPro();
        // Under Csptest only the executable's presence is checked, not the CSP install;
        // File.Exists gives false for a null or empty path.
        if (options.Strategy == SigningStrategy.Csptest)
        {
            var present = File.Exists(options.CsptestPath);
            checks.Add(new DiagnosticCheck("cryptopro", "КриптоПро CSP", present,
                present ? $"csptest: {options.CsptestPath}" : $"csptest не найден: '{options.CsptestPath}' (Signing:CsptestPath)"));
        }
        else if (info.Installed || gost)
        {
            checks.Add(new DiagnosticCheck("cryptopro", "КриптоПро CSP", info.Installed,
                info.Installed ? $"версия {info.Version}" : info.LicenseDetail ?? "КриптоПро CSP не установлен"));
        }
        else
        {
            // A non-GOST key under CryptoApi with no CSP installed is skipped and counts as
            // passed.
            checks.Add(new DiagnosticCheck("cryptopro", "КриптоПро CSP", true,
                "ключ не ГОСТ — КриптоПро для него не нужен", true));
        }

        // The licence check passes only when a serial was found; with no CSP it is skipped.
        checks.Add(info.Installed
            ? new DiagnosticCheck("cryptopro-license", "Лицензия КриптоПро", info.LicenseSerial is not null, info.LicenseDetail)
            : new DiagnosticCheck("cryptopro-license", "Лицензия КриптоПро", true, "КриптоПро CSP не установлен", true));

        var readers = _environment.Readers();
        // With no readers visible the token check is skipped. Otherwise it fails only when the key
        // did not open and no reader holds a card, for example two empty readers together with a
        // key error.
        checks.Add(readers.Count == 0
            ? new DiagnosticCheck("token", "Носитель ключа", true, "считывателей смарт-карт не видно", true)
            : new DiagnosticCheck("token", "Носитель ключа", keyProblem is null || readers.Any(r => r.CardPresent),
                string.Join(", ", readers.Select(r => r.Name + (r.CardPresent ? " (носитель вставлен)" : " (пусто)")))));

        if (includeTestSignature)
        {
            // Skipped checks do not block the test signature, but any real failure does; the test
            // is then recorded as skipped, so it does not fail the report on its own.
            if (checks.Any(c => !c.Ok && !c.Skipped))
            {
                checks.Add(new DiagnosticCheck("test-signature", "Пробная подпись", false, "не выполнялась: проверки выше не пройдены", true));
            }
            else
            {
                // The round-trip timestamp makes each test sign distinct content.
                var content = Encoding.UTF8.GetBytes($"ZennoZo signing test {now:O}");
                // The private SignAsync does not re-check the validity dates; the
                // certificate-valid check above already stops an invalid certificate before this
                // point.
                var signed = await SignAsync(certificate, f.Store, content, detached: true, options, ct);
                // A produced signature is checked by CmsCheck.Problem against the same content and
                // thumbprint; a failed signing shows its code and message instead.
                var problem = signed.Outcome == SignatureOutcome.Signed
                    ? CmsCheck.Problem(signed.Signature!, content, true, normalized)
                    : $"[{signed.Code}] {signed.Message}";
                checks.Add(new DiagnosticCheck("test-signature", "Пробная подпись", problem is null, problem ?? $"подписано ({engine.Name})"));
            }
        }

        return new SignatureTestReport(normalized, checks.All(c => c.Ok || c.Skipped), checks, summary);
    }

    public async Task<SignatureResult> SignCmsAsync(string thumbprint, byte[] content, bool detached, CancellationToken ct = default)
    {
        var options = _options();
        var normalized = SigningCertificates.Normalize(thumbprint);
        if (Find(normalized, options) is not { } f) return NotFound(normalized, options);

        using var certificate = f.Certificate;
        var now = _now();
        // Both dates are converted to UTC before being compared with now, and a certificate
        // outside them fails with its own code before any engine runs.
        if (now < certificate.NotBefore.ToUniversalTime())
            return SignatureResult.Fail("CERTIFICATE_NOT_YET_VALID", $"Срок действия сертификата {normalized} ещё не начался.");
        if (now > certificate.NotAfter.ToUniversalTime())
            return SignatureResult.Fail("CERTIFICATE_EXPIRED", $"Срок действия сертификата {normalized} истёк.");

        return await SignAsync(certificate, f.Store, content, detached, options, ct);
    }

    private async Task<SignatureResult> SignAsync(X509Certificate2 certificate, string store, byte[] content, bool detached,
        SigningOptions options, CancellationToken ct)
    {
        try
        {
            return SignatureResult.Ok(await Engine(options).SignAsync(certificate, store, content, detached, ct));
        }
        catch (SigningFailureException ex)
        {
            return ex.Result;
        }
        catch (CryptographicException ex)
        {
            return CryptoApiCms.Classify(ex.HResult, ex.Message);
        }
    }

    /// <summary>
    /// A new CsptestEngine is built per call from the current options; an injected engine is used
    /// only under the CryptoApi strategy.
    /// </summary>
    private ICmsEngine Engine(SigningOptions options) => options.Strategy == SigningStrategy.Csptest
        ? new CsptestEngine(options)
        : _engine ?? new CryptoApiCms(options.Pin, options.AllowPinPrompt);

    private static SignatureResult NotFound(string thumbprint, SigningOptions options) =>
        SignatureResult.Fail("CERTIFICATE_NOT_FOUND",
            $"Сертификат {thumbprint} не найден в хранилищах {string.Join(", ", options.EffectiveStores)} (Личные).");

    /// <summary>Сертификат по отпечатку из первого хранилища, где он есть.</summary>
    private static (X509Certificate2 Certificate, string Store)? Find(string thumbprint, SigningOptions options)
    {
        var normalized = SigningCertificates.Normalize(thumbprint);
        // A thumbprint that normalises to an empty string matches no certificate.
        if (normalized.Length == 0) return null;
        foreach (var store in options.EffectiveStores)
        {
            X509Certificate2? match = null;
            foreach (var certificate in Read(store))
            {
                // The first match is kept and every other certificate, later duplicates included,
                // is disposed; the kept one passes to the caller, who must dispose it.
                if (match is null && SigningCertificates.Normalize(certificate.Thumbprint) == normalized) match = certificate;
                else certificate.Dispose();
            }

            if (match is not null) return (match, store);
        }

        return null;
    }

    /// <summary>
    /// Сертификаты хранилища «Личные» (My); хранилище, которого нет или которое на этой системе
    /// не открывается (LocalMachine вне Windows), пропускается.
    /// </summary>
    private static IReadOnlyList<X509Certificate2> Read(string store)
    {
        try
        {
            using var x509 = new X509Store(StoreName.My, SigningCertificates.Location(store));
            // OpenExistingOnly keeps a missing store from being created; opening it then throws,
            // and the exception is caught below.
            x509.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            return x509.Certificates.Cast<X509Certificate2>().ToList();
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            return [];
        }
    }

    /// <summary>Стратегия Csptest: ключ проверяется наличием, подпись делает csptest.</summary>
    private sealed class CsptestEngine(SigningOptions options) : ICmsEngine
    {
        public string Name => nameof(SigningStrategy.Csptest);

        public void ProbePrivateKey(X509Certificate2 certificate)
        {
            // Only the presence of a private key is checked; a missing key gives a waiting result
            // rather than a failure.
            if (!certificate.HasPrivateKey)
                throw new SigningFailureException(SignatureResult.Waiting("TOKEN_NOT_PRESENT",
                    "У сертификата нет доступного закрытого ключа (носитель не вставлен?)."));
        }

        /// <summary>
        /// A null CsptestPath is passed on as an empty string, and CsptestCms reports the failure.
        /// </summary>
        public Task<byte[]> SignAsync(X509Certificate2 certificate, string store, byte[] content, bool detached, CancellationToken ct)
            => CsptestCms.SignAsync(options.CsptestPath ?? "", certificate.Thumbprint, store, content, detached,
                options.Pin, options.AllowPinPrompt, ct);
    }
}
