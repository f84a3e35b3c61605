using System.IO.Pipes;
using ZennoZo.Application.Signing;
using ZennoZo.Signing;
using ZennoZo.Signing.CryptoPro;
using ZennoZo.Signing.Pipe;

namespace ZennoZo.Tests.Signing;

/// <summary>
/// The agent's tray client (PipeSignatureProvider over SignerDirectory) against the tray's request
/// handling on a real pipe. Pipe ACLs, sessions and the server's SID are Windows-only, so the pipe
/// here has no ACL and the directory's seams name the trays and their owners.
/// </summary>
public sealed class TraySignerTests : IDisposable
{
    /// <summary>
    /// The two SIDs share a domain prefix and differ only in the last part, so one pipe can be the
    /// owner and the other the squatter.
    /// </summary>
    const string Owner = "S-1-5-21-10-20-30-1001", Squatter = "S-1-5-21-10-20-30-1002";
    readonly StoreCertificate _cert = new();
    /// <summary>
    /// Eight hex characters of a GUID give each test instance its own pipe names, so concurrent
    /// runs do not meet on one pipe.
    /// </summary>
    readonly string _base = "ZennoZo.Signer.t" + Guid.NewGuid().ToString("N")[..8];
    readonly CancellationTokenSource _stop = new();

    public void Dispose()
    {
        // Cancelling this token ends the Serve loops, which are blocked in WaitForConnectionAsync.
        _stop.Cancel();
        _cert.Dispose();
    }

    sealed class Identity(Func<string, string> sid) : ISignerPipeIdentity
    {
        public string ServerSid(NamedPipeClientStream pipe, string pipeName, out string? problem)
        {
            problem = null;
            return sid(pipeName);
        }
    }

    /// <summary>
    /// This wrapper appends a zero byte before signing, so the returned signature covers content
    /// other than what the caller sent.
    /// </summary>
    sealed class Tampering(ISignatureProvider inner) : ISignatureProvider
    {
        public string Kind => inner.Kind;
        public Task<IReadOnlyList<SigningCertificate>> ListCertificatesAsync(CancellationToken ct = default) => inner.ListCertificatesAsync(ct);
        public Task<SigningCertificate?> GetCertificateAsync(string t, CancellationToken ct = default) => inner.GetCertificateAsync(t, ct);
        public Task<SignatureTestReport> TestAsync(string t, CancellationToken ct = default) => inner.TestAsync(t, ct);
        public Task<SignatureResult> SignCmsAsync(string t, byte[] content, bool detached, CancellationToken ct = default) =>
            inner.SignCmsAsync(t, [.. content, 0], detached, ct);
    }

    [Fact]
    public async Task Signs_through_the_owners_tray_learns_the_owner_and_refuses_a_squatter_or_a_wrong_signature()
    {
        var options = new SigningOptions { Stores = ["CurrentUser"], PipeName = _base, PipeConnectTimeoutMilliseconds = 10_000 };
        var local = new CryptoProLocalSignatureProvider(() => options, () => DateTimeOffset.UtcNow);
        // Each tray listens on a name derived from the base and its user's SID.
        string ownerPipe = SignerPipeNames.For(_base, Owner), squatterPipe = SignerPipeNames.For(_base, Squatter);
        // Both pipes are served by the same real provider, so the squatter would sign correctly;
        // only the reported SID tells the two apart.
        Serve(ownerPipe, local);
        Serve(squatterPipe, local);

        var owners = new InMemoryCertificateOwnerStore();
        var learned = new List<CertificateOwner>();
        // Identity answers Owner only for ownerPipe and S-1-5-18 for anything else. Discovery
        // returns both pipes plus a name with no SID suffix. Every learned owner is appended to
        // the learned list.
        var directory = new SignerDirectory(() => options, owners, null,
            new Identity(pipe => pipe == ownerPipe ? Owner : "S-1-5-18"), _ => [ownerPipe, squatterPipe, _base + ".not-a-sid"],
            o => { learned.Add(o); return Task.CompletedTask; }, () => DateTimeOffset.UtcNow);
        var tray = new PipeSignatureProvider(directory, null);
        byte[] content = [1, 2, 3];

        // The owner store starts empty, so this sign has to find the certificate's tray itself and
        // record who owns it.
        var signed = await tray.SignCmsAsync(_cert.Thumbprint, content, detached: false);
        Assert.True(signed.Outcome == SignatureOutcome.Signed, signed.Message);
        Assert.Null(CmsCheck.Problem(signed.Signature!, content, false, _cert.Thumbprint));
        // After the sign, the store holds the owner's SID for this thumbprint, with Learned as its
        // source.
        Assert.Equal(Owner, (await owners.FindAsync(_cert.Thumbprint))!.UserSid);
        Assert.Contains(learned, o => o.Thumbprint == _cert.Thumbprint && o.Source == CertificateOwnerSource.Learned);

        var answers = await directory.AskAllAsync(new SignerRequest(1, "list"), CancellationToken.None);
        // Only two answers come back, because the name without a SID gives none.
        Assert.Equal(2, answers.Count);
        var squatter = Assert.Single(answers, a => a.Sid == Squatter);
        // The squatter's pipe answered, but its server SID is not the one in its name, so it is
        // unverified, has no response and is coded SIGNER_FOREIGN.
        Assert.Equal((false, null, "SIGNER_FOREIGN"), (squatter.Verified, squatter.Response, squatter.Problem?.Code));

        var report = await tray.TestAsync(_cert.Thumbprint);
        Assert.True(report.Ok);
        // The tray report puts its own "tray-signer" check first.
        Assert.Equal("tray-signer", report.Checks[0].Key);

        // A separate base name keeps the tampering server away from the honest pipes.
        var bent = SignerPipeNames.For(_base + "b", Owner);
        Serve(bent, new Tampering(local));
        // This directory discovers no pipes, but it shares the owner store that already names
        // Owner for this certificate.
        var bentDirectory = new SignerDirectory(() => options, owners, null, new Identity(_ => Owner), _ => [],
            _ => Task.CompletedTask, () => DateTimeOffset.UtcNow);
        // The change is made after bentDirectory is built; the directory reads options through its
        // lambda, so the next call uses the "b" base.
        options.PipeName = _base + "b";
        var refused = await new PipeSignatureProvider(bentDirectory, null).SignCmsAsync(_cert.Thumbprint, content, false);
        Assert.Equal(SignatureOutcome.Failed, refused.Outcome);
        // The failure comes from the client checking the returned signature against the content it
        // sent.
        Assert.Contains("не совпадает", refused.Message);
    }

    /// <summary>The tray's side without the Windows ACL: SignerPipeServer's own request handling.</summary>
    void Serve(string pipeName, ISignatureProvider provider)
    {
        // This server runs without the Windows pipe ACL; only its HandleAsync is used.
        var server = new SignerPipeServer(provider, pipeName, null!, _ => { }, "tester");
        // The loop serves one instance at a time and exactly one request per connection, then
        // disposes the pipe and waits for the next client.
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Cancellation throws here, which ends the background task.
                await pipe.WaitForConnectionAsync(_stop.Token);
                try
                {
                    var request = await SignerPipeWire.ReadAsync<SignerRequest>(pipe, _stop.Token);
                    var (response, _, _) = await server.HandleAsync(request, _stop.Token);
                    await SignerPipeWire.WriteAsync(pipe, response, _stop.Token);
                }
                catch (IOException) { }
            }
        });
    }
}
