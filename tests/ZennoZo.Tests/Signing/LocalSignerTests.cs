/*
 * Drives CryptoProLocalSignatureProvider over the CurrentUser store with the CryptoApi strategy:
 * listing, self-test and signing, then its refusal codes for an unknown thumbprint, an expired
 * certificate and a missing csptest. The options object and the clock are read through lambdas on
 * every call, so a test changes the strategy or moves _now between calls and a new Provider() sees
 * the change at once.
 */
using System.Security.Cryptography.Pkcs;
using System.Text;
using ZennoZo.Application.Signing;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;

namespace ZennoZo.Tests.Signing;

/// <summary>The local signer over CurrentUser\My: list, test and sign with the CryptoApi strategy.</summary>
public sealed class LocalSignerTests : IDisposable
{
    readonly StoreCertificate _cert = new();
    /// <summary>
    /// This field is mutable: the refusal test switches it to Csptest partway through.
    /// </summary>
    readonly SigningOptions _options = new() { Stores = ["CurrentUser"], Strategy = SigningStrategy.CryptoApi };
    /// <summary>
    /// This field is a plain field rather than a fixed value, so a test can step the clock past the
    /// certificate's expiry.
    /// </summary>
    DateTimeOffset _now = DateTimeOffset.UtcNow;

    CryptoProLocalSignatureProvider Provider() => new(() => _options, () => _now);

    public void Dispose() => _cert.Dispose();

    [Fact]
    public async Task Lists_tests_and_signs_attached_and_detached_cms()
    {
        var provider = Provider();
        var content = Encoding.UTF8.GetBytes("{\"doc\":\"LP_ACCEPT_GOODS\"}");

        // The predicate form of Single fails unless exactly one listed certificate carries this
        // thumbprint.
        var listed = Assert.Single(await provider.ListCertificatesAsync(), c => c.Thumbprint == _cert.Thumbprint);
        Assert.True(listed.HasPrivateKey);
        // The expected INN is the one the test certificate is made with.
        Assert.Equal(("7700000000", "CurrentUser"), (listed.Inn, listed.Store));

        // The thumbprint is passed in lower case, so lookup must not depend on case;
        // includeTestSignature adds a "test-signature" check.
        var report = await provider.TestAsync(_cert.Thumbprint.ToLowerInvariant(), includeTestSignature: true);
        // On failure, every check is printed as key=ok:detail.
        Assert.True(report.Ok, string.Join("; ", report.Checks.Select(c => $"{c.Key}={c.Ok}:{c.Detail}")));
        Assert.Contains(report.Checks, c => c.Key == "test-signature" && c.Ok);

        var attached = await provider.SignCmsAsync(_cert.Thumbprint, content, detached: false);
        var detached = await provider.SignCmsAsync(_cert.Thumbprint, content, detached: true);
        Assert.Equal(SignatureOutcome.Signed, attached.Outcome);
        Assert.Null(CmsCheck.Problem(attached.Signature!, content, false, _cert.Thumbprint));
        Assert.Null(CmsCheck.Problem(detached.Signature!, content, true, _cert.Thumbprint));
        // A detached signature is decoded on its own to show that it carries no copy of the
        // content.
        var bare = new SignedCms();
        bare.Decode(detached.Signature!);
        Assert.Empty(bare.ContentInfo.Content);
    }

    [Fact]
    public async Task Unknown_expired_and_missing_csptest_are_refused_with_their_codes()
    {
        var content = new byte[] { 1, 2, 3 };

        // Forty 'A's has the length of a SHA-1 thumbprint but matches no certificate in the store.
        Assert.Equal("CERTIFICATE_NOT_FOUND", (await Provider().SignCmsAsync(new string('A', 40), content, false)).Code);
        var unknown = await Provider().TestAsync(new string('A', 40));
        Assert.False(unknown.Ok);
        Assert.Contains(unknown.Checks, c => c.Key == "certificate" && !c.Ok);

        // One day after NotAfter, taken in UTC, puts the provider's clock past validity, so
        // signing gives CERTIFICATE_EXPIRED and the self-test fails "certificate-valid".
        _now = _cert.Certificate.NotAfter.ToUniversalTime().AddDays(1);
        Assert.Equal("CERTIFICATE_EXPIRED", (await Provider().SignCmsAsync(_cert.Thumbprint, content, false)).Code);
        Assert.Contains((await Provider().TestAsync(_cert.Thumbprint)).Checks, c => c.Key == "certificate-valid" && !c.Ok);

        // The clock is reset first, so the next refusal comes from the missing csptest and not
        // from expiry.
        _now = DateTimeOffset.UtcNow;
        _options.Strategy = SigningStrategy.Csptest;
        // The path sits under a directory that does not exist, so no csptest can be found there.
        _options.CsptestPath = Path.Combine(Path.GetTempPath(), "no-such-dir", "csptest");
        Assert.Equal("CSP_NOT_INSTALLED", (await Provider().SignCmsAsync(_cert.Thumbprint, content, true)).Code);
        Assert.Contains((await Provider().TestAsync(_cert.Thumbprint)).Checks, c => c.Key == "cryptopro" && !c.Ok);
    }
}
