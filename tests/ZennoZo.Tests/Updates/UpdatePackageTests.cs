/*
 * Downloads a package through UpdatePackage.DownloadAndVerifyAsync from a local HttpListener that
 * serves 200,000 random bytes at one path and 404 everywhere else. Each test instance gets its own
 * port, listener and target directory. Dispose closes the listener, which ends the serving loop,
 * then removes the directory. Manifests are built from the real package hash, so each failing case
 * changes just one thing: the hash, the declared size, the path or the signature requirement.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ZennoZo.Updates;

namespace ZennoZo.Tests.Updates;

/// <summary>Each test serves a package from an HttpListener on 127.0.0.1 into its own directory.</summary>
public sealed class UpdatePackageTests : IDisposable
{
    readonly byte[] _package = RandomNumberGenerator.GetBytes(200_000);
    readonly HttpListener _listener = new();
    readonly string _directory = Path.Combine(Path.GetTempPath(), "zz-updates-" + Guid.NewGuid().ToString("N"));
    readonly Uri _feed;

    public UpdatePackageTests()
    {
        // Binding to port 0 lets the system pick a free port. The probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _feed = new Uri($"http://127.0.0.1:{port}/stable/manifest.json");
        // Not awaited, so the loop keeps serving for the object's lifetime.
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = context.Response;
            // Only the 1.4.0 path exists, so the not-found case asks for 1.3.0.
            if (context.Request.Url!.AbsolutePath != "/stable/ZennoZo-1.4.0.msi") { response.StatusCode = 404; continue; }
            // The real length is always sent. A manifest size off by one in either direction is
            // therefore what makes the ends-early and larger-than-declared cases fail.
            response.ContentLength64 = _package.Length;
            await response.OutputStream.WriteAsync(_package);
        }
    }

    UpdateManifest Manifest(string? sha = null, long? size = null, string url = "ZennoZo-1.4.0.msi") =>
        UpdateManifest.Parse(JsonSerializer.Serialize(new
        {
            version = "1.4.0", url, sha256 = sha ?? Convert.ToHexString(SHA256.HashData(_package)), size,
        }), _feed);

    public void Dispose()
    {
        _listener.Close();
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task A_package_matching_the_manifest_is_kept_under_its_versioned_name()
    {
        using var http = new HttpClient();

        var path = await UpdatePackage.DownloadAndVerifyAsync(http, Manifest(size: _package.Length), _directory, requireSignature: false);

        Assert.Equal(Path.Combine(_directory, "ZennoZo-1.4.0-x64.msi"), path);
        Assert.Equal(_package, await File.ReadAllBytesAsync(path));
        // Only the final file remains, with no partial download beside it.
        Assert.Single(Directory.GetFiles(_directory));
    }

    [Theory]
    [InlineData("wrong hash")]
    [InlineData("ends early")]
    [InlineData("larger than declared")]
    [InlineData("not found")]
    [InlineData("unsigned")]
    public async Task A_package_failing_a_check_is_refused_and_leaves_no_file(string fault)
    {
        var (manifest, requireSignature) = fault switch
        {
            "wrong hash" => (Manifest(sha: new string('0', 64)), false),
            "ends early" => (Manifest(size: _package.Length + 1), false),
            "larger than declared" => (Manifest(size: _package.Length - 1), false),
            "not found" => (Manifest(url: "ZennoZo-1.3.0.msi"), false),
            _ => (Manifest(), true),
        };
        using var http = new HttpClient();

        var error = await Record.ExceptionAsync(() =>
            UpdatePackage.DownloadAndVerifyAsync(http, manifest, _directory, requireSignature));

        // A download failure may surface as HttpRequestException and a failed check as
        // UpdateVerificationException, so either type is accepted.
        Assert.True(error is UpdateVerificationException or HttpRequestException, error?.ToString());
        // No partial or rejected file may remain.
        Assert.Empty(Directory.GetFiles(_directory));
    }
}
