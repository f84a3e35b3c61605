namespace ZennoZo.Adapters.Edo.Astral;

/// <summary>
/// Astral EDO integration options (Edo:Astral section).
/// Auth: Bearer token or mutual TLS certificate.
/// </summary>
public sealed class AstralEdoOptions
{
    public const string Section = "Edo:Astral";

    /// <summary>Documented base URL.</summary>
    public const string DocumentedBaseUrl = "https://api.doc.astral.ru";

    /// <summary>Absolute origin of the environment.
    /// <c>production</c> → <see cref="ProductionBaseUrl"/>; anything else → <see cref="TestBaseUrl"/>.
    /// Returns null when the origin is empty or not an absolute URI.</summary>
    public Uri? ResolveBaseUri(string environment)
    {
        // Only "production" (any case) selects ProductionBaseUrl; every other name, including
        // typos, falls to the test URL.
        var origin = environment.Equals("production", StringComparison.OrdinalIgnoreCase)
            ? ProductionBaseUrl
            : TestBaseUrl;
        // A trailing slash is added so relative paths combine under the origin instead of
        // replacing its last segment. TestBaseUrl defaults to empty, so test environments resolve
        // to null until it is configured.
        return string.IsNullOrWhiteSpace(origin)
            || !Uri.TryCreate(origin.EndsWith('/') ? origin : origin + "/", UriKind.Absolute, out var baseUri)
                ? null
                : baseUri;
    }

    /// <summary>Production environment URL.</summary>
    public string ProductionBaseUrl { get; set; } = DocumentedBaseUrl;

    /// <summary>Test environment URL.</summary>
    public string TestBaseUrl { get; set; } = "";

    /// <summary>"token" (Bearer) or "certificate" (mutual TLS client certificate).</summary>
    public string AuthMode { get; set; } = "token";

    /// <summary>Bearer token (AuthMode=token).</summary>
    public string ApiToken { get; set; } = "";

    /// <summary>The org's EDO abonent identifier.</summary>
    public string AbonentId { get; set; } = "";

    /// <summary>
    /// Request timeout in seconds; default 30.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Таймаут запроса; не заданный (0 или меньше) — 30 секунд.</summary>
    public TimeSpan ResolveTimeout() => TimeSpan.FromSeconds(TimeoutSeconds > 0 ? TimeoutSeconds : 30);

    /// <summary>Store-list page size.</summary>
    public int PageSize { get; set; } = 100;

    /// <summary>
    /// Any AuthMode other than "certificate" (any case) counts as token auth.
    /// </summary>
    public bool CertificateAuth => AuthMode.Equals("certificate", StringComparison.OrdinalIgnoreCase);
}
