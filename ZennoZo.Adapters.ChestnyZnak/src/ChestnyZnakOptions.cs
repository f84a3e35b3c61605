using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZennoZo.Adapters.ChestnyZnak;

/// <summary>
/// Chestny Znak integration settings (<c>ChestnyZnak</c> section of
/// <c>appsettings.*.json</c>). Disabled by default.
/// </summary>
public sealed partial class ChestnyZnakOptions
{
    /// <summary>Configuration section name.</summary>
    public const string Section = "ChestnyZnak";

    /// <summary>Public Честный ЗНАК sandbox.</summary>
    public const string SandboxBaseUrl = "https://markirovka.sandbox.crptech.ru";

    /// <summary>Public Честный ЗНАК production endpoint.</summary>
    public const string ProductionBaseUrl = "https://markirovka.crpt.ru";

    /// <summary>"AsScanned" — the raw string exactly as read (the normal case).</summary>
    public const string CodeFormAsScanned = "AsScanned";

    /// <summary>"Identity" — the 9-character identity code (re-lookups).</summary>
    public const string CodeFormIdentity = "Identity";

    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>Which public Честный ЗНАК environment to call.</summary>
    public ChestnyZnakEnvironment Environment { get; set; }

    /// <summary>
    /// Optional explicit CRPT host (for example a partner gateway). When empty, the host is
    /// derived from <see cref="Environment"/>.
    /// </summary>
    public string BaseUrl { get; set; }

    /// <summary>The participant's 10/12-digit INN.</summary>
    public string Inn { get; set; }

    /// <summary>
    /// Which signer produces the UOT_TZ detached PKCS#7: <c>Auto</c>, <c>Local</c> or
    /// <c>Tray</c> (empty is also accepted).
    /// </summary>
    public string SignerMode { get; set; }

    /// <summary>Every accepted <see cref="SignerMode"/> token (validation).</summary>
    internal static readonly string[] SignerModes = ["Auto", "Local", "Tray"];

    /// <summary>
    /// SHA-1 thumbprint of the КЭП (qualified electronic signature) certificate.
    /// Spaces and colons are tolerated.
    /// </summary>
    public string CertificateThumbprint { get; set; }

    /// <summary>Товарные группы (product groups) reported with the registration.</summary>
    public List<string> ProductGroupCodes { get; set; } = [];

    /// <summary>Per-request HTTP timeout. Default <c>30</c>.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Attempts per CRPT call. Default <c>3</c>.</summary>
    public int MaxAttempts { get; set; } = 3;

    /// <summary>Exponential-backoff base delay in milliseconds. Default <c>500</c>.</summary>
    public int RetryBaseDelayMilliseconds { get; set; } = 500;

    /// <summary>
    /// Refresh the token this many seconds before its declared expiry. Default <c>300</c>
    /// (5 minutes).
    /// </summary>
    public int TokenRefreshMarginSeconds { get; set; } = 300;

    /// <summary>GTIN param form: <c>AsScanned</c> (full code) or <c>Identity</c> (9 chars).</summary>
    public string DocumentCodeForm { get; set; } = CodeFormAsScanned;

    /// <summary>
    /// Resolves the CRPT host (trailing slash) for the configured environment.
    /// </summary>
    public Uri ResolveBaseUri()
    {
        // An explicit BaseUrl always wins over Environment, even when Environment is Production;
        // any value other than Production falls back to the sandbox host.
        var raw = string.IsNullOrWhiteSpace(BaseUrl) ? Environment == ChestnyZnakEnvironment.Production ? ProductionBaseUrl : SandboxBaseUrl : BaseUrl.Trim();
        if (!Uri.TryCreate(raw.TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            // Problems() catches this exception type and reports its message, so keep the type and
            // a readable text here.
            throw new InvalidOperationException($"ChestnyZnak:BaseUrl is not a valid absolute URL: '{raw}'");
        }

        return uri;
    }

    /// <summary>The certificate thumbprint reduced to its uppercase hex digits.</summary>
    public string NormalizedThumbprint => NonHex()
        .Replace(CertificateThumbprint ?? "", "")
        .ToUpperInvariant();

    /// <summary>
    /// Human-readable configuration problems (empty when the configuration is usable).
    /// When <see cref="Enabled"/> is <c>false</c> the only problem reported is that.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        // Returning early keeps a disabled configuration from listing unrelated problems, so
        // callers see exactly one entry.
        if (!Enabled)
        {
            problems.Add("ChestnyZnak:Enabled is false");
            return problems;
        }

        // Counted after NonHex strips separators, so "AB:CD ..." with 40 hex digits passes; a null
        // thumbprint normalizes to empty and fails here.
        if (NormalizedThumbprint.Length != 40)
        {
            problems.Add("ChestnyZnak:CertificateThumbprint must be the 40-hex-digit SHA-1 thumbprint of the КЭП certificate");
        }

        // Trimmed before matching because the pattern is anchored; the stored Inn keeps its
        // surrounding whitespace.
        if (string.IsNullOrWhiteSpace(Inn) || !InnPattern().IsMatch(Inn.Trim()))
        {
            problems.Add("ChestnyZnak:Inn must be 10 (organization) or 12 (ИП) digits");
        }

        // Empty or whitespace SignerMode is accepted; tokens match case-insensitively after
        // trimming, so " local " is valid.
        if (!string.IsNullOrWhiteSpace(SignerMode)
            && !SignerModes.Contains(SignerMode.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            problems.Add("ChestnyZnak:SignerMode must be Auto, Local or Tray (or empty)");
        }

        // DocumentCodeForm is not null-checked here; its default is AsScanned, but a null assigned
        // later throws instead of being reported.
        if (!DocumentCodeForm.Equals(CodeFormAsScanned, StringComparison.OrdinalIgnoreCase)
            && !DocumentCodeForm.Equals(CodeFormIdentity, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add("ChestnyZnak:DocumentCodeForm must be AsScanned or Identity");
        }

        // Only InvalidOperationException is turned into a problem; other exceptions from resolving
        // the host propagate to the caller.
        try
        {
            ResolveBaseUri();
        }
        catch (InvalidOperationException exception)
        {
            problems.Add(exception.Message);
        }

        // An empty list means the enabled configuration is usable.
        return problems;
    }

    /// <summary>True when <paramref name="inn"/> is a syntactically valid 10/12-digit INN.</summary>
    public static bool IsValidInn(string? inn)
        => !string.IsNullOrWhiteSpace(inn) && InnPattern().IsMatch(inn.Trim());

    /// <summary>Independent copy (lists are mutable and configuration objects are shared).</summary>
    public ChestnyZnakOptions Copy()
    {
        // MemberwiseClone shares reference fields; strings are immutable, so only the list needs
        // its own instance.
        var copy = (ChestnyZnakOptions)MemberwiseClone();
        // A fresh list stops changes to the copy's product groups from reaching the shared
        // original.
        copy.ProductGroupCodes = [.. ProductGroupCodes];
        return copy;
    }

    // Non-hexadecimal filter for the thumbprint (spaces, colons, dashes).
    [GeneratedRegex(@"[^0-9A-Fa-f]")]
    private static partial Regex NonHex();

    // 10 (организация) or 12 (ИП) digits — the only INN lengths ЧЗ accepts.
    [GeneratedRegex(@"^(\d{10}|\d{12})$")]
    private static partial Regex InnPattern();
}
