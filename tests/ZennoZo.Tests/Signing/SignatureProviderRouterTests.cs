/*
 * Checks how SignatureProviderRouter chooses between a local and a tray provider. In Auto mode,
 * service mode picks the tray and a user session picks local; an explicit Local or Tray mode wins
 * in both cases. The mode comes from a lambda, so changing the captured variable reroutes calls
 * that are already wired.
 */
using ZennoZo.Application.Signing;
using ZennoZo.Signing;

namespace ZennoZo.Tests.Signing;

public sealed class SignatureProviderRouterTests
{
    sealed class Named(string kind) : ISignatureProvider
    {
        public string Kind => kind;
        public Task<IReadOnlyList<SigningCertificate>> ListCertificatesAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SigningCertificate?> GetCertificateAsync(string thumbprint, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SignatureTestReport> TestAsync(string thumbprint, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<SignatureResult> SignCmsAsync(string thumbprint, byte[] content, bool detached, CancellationToken ct = default) =>
            Task.FromResult(SignatureResult.Ok([(byte)kind[0]]));
    }

    [Fact]
    public async Task Picks_local_or_tray_by_mode_and_service_mode_on_every_call()
    {
        var mode = SigningMode.Auto;
        // The mode delegate closes over the local variable, so the reassignments below take effect
        // without building a new router.
        var service = new SignatureProviderRouter(() => mode, serviceMode: true, new Named("local"), new Named("tray"));
        var user = new SignatureProviderRouter(() => mode, serviceMode: false, new Named("local"), new Named("tray"));

        // In Auto mode, a service resolves to the tray and a user session resolves to local.
        Assert.Equal(("tray", "local"), (service.Kind, user.Kind));
        // The byte 't' proves the call itself went to the tray provider, not just that Kind
        // reported it.
        Assert.Equal((byte)'t', (await service.SignCmsAsync("T", [], false)).Signature![0]);

        mode = SigningMode.Local;
        Assert.Equal(("local", "local"), (service.Kind, user.Kind));
        mode = SigningMode.Tray;
        Assert.Equal(("tray", "tray"), (service.Kind, user.Kind));
    }
}
