/*
 * Builds the csptest stub project once with the dotnet CLI and points the Csptest signing strategy
 * at the executable. It then checks that attached and detached CMS signatures made through it
 * verify against the test certificate, and that a refused request surfaces as a coded
 * SigningFailureException. Build is run lazily on the first read of StandIn.Value, so only the
 * first test that needs the stub pays for the build.
 */
using System.Diagnostics;
using ZennoZo.Application.Signing;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;

namespace ZennoZo.Tests.Signing;

/// <summary>The csptest strategy against the stand-in in stubs/csptest, built once by these tests.</summary>
public sealed class CsptestSignerTests : IDisposable
{
    /// <summary>
    /// Lazy runs Build at most once per test process, thread-safely by default, and every later
    /// read of Value returns the same executable path.
    /// </summary>
    static readonly Lazy<string> StandIn = new(Build);
    /// <summary>
    /// Each test instance gets its own certificate, released in Dispose.
    /// </summary>
    readonly StoreCertificate _cert = new();

    public void Dispose() => _cert.Dispose();

    [Fact]
    public async Task Signs_attached_and_detached_through_csptest_and_reads_its_error_code()
    {
        // The options are returned through a lambda, so the provider reads the Csptest strategy
        // and the stub path on each call.
        var options = new SigningOptions { Stores = ["CurrentUser"], Strategy = SigningStrategy.Csptest, CsptestPath = StandIn.Value };
        var provider = new CryptoProLocalSignatureProvider(() => options, () => DateTimeOffset.UtcNow);
        byte[] content = [0x7B, 0x7D];

        // The same two bytes are signed both ways, so each signature can be checked against
        // identical content.
        var attached = await provider.SignCmsAsync(_cert.Thumbprint, content, detached: false);
        var detached = await provider.SignCmsAsync(_cert.Thumbprint, content, detached: true);
        Assert.True(attached.Outcome == SignatureOutcome.Signed, attached.Message);
        // CmsCheck.Problem returns null when the signature matches the content, the detached flag
        // and the thumbprint, and a description otherwise.
        Assert.Null(CmsCheck.Problem(attached.Signature!, content, false, _cert.Thumbprint));
        Assert.Null(CmsCheck.Problem(detached.Signature!, content, true, _cert.Thumbprint));

        // The provider refuses an unknown thumbprint before csptest runs; csptest's own answer is
        // its ErrorCode line, classified by CryptoApiCms.
        var refused = await Assert.ThrowsAsync<SigningFailureException>(() => CsptestCms.SignAsync(
            StandIn.Value, new string('A', 40), "CurrentUser", content, false, null, false, CancellationToken.None));
        // The code is read from the exception's Result, not from its message.
        Assert.Equal("CERTIFICATE_NOT_FOUND", refused.Result.Code);
    }

    /// <summary>
    /// The parameterless overload exists to feed Lazy; the source path comes from Here.
    /// </summary>
    static string Build() => Build(Here());

    /// <summary>
    /// CallerFilePath makes the compiler fill in this file's path at build time, so the default
    /// empty string is never the real value.
    /// </summary>
    static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    static string Build(string source)
    {
        // The repository is found from this file's own path: test binaries may live outside it.
        var root = Path.GetDirectoryName(source)!;
        while (!File.Exists(Path.Combine(root, "ZennoZo.sln"))) root = Path.GetDirectoryName(root)!;
        // A fresh GUID-named folder under the temp directory keeps this build's output apart from
        // any other run.
        var artifacts = Path.Combine(Path.GetTempPath(), "zennozo-csptest-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // Arguments go through ArgumentList one at a time, so each one, including paths with
        // spaces, is quoted separately.
        foreach (var a in new[] { "build", Path.Combine(root, "stubs", "csptest", "csptest.csproj"), "--artifacts-path", artifacts, "-nologo", "-v", "q" })
            start.ArgumentList.Add(a);
        using var build = Process.Start(start)!;
        // Standard output is read to the end before WaitForExit, because a full output pipe could
        // otherwise block the child and the wait would never return.
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        // The build log becomes the failure message when dotnet exits non-zero.
        Assert.True(build.ExitCode == 0, log);
        // With --artifacts-path, the output sits under bin/<project>/debug; only Windows adds the
        // .exe suffix.
        return Path.Combine(artifacts, "bin", "csptest", "debug", OperatingSystem.IsWindows() ? "csptest.exe" : "csptest");
    }
}
