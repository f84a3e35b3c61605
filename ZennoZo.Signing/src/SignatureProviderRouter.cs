namespace ZennoZo.Signing;

using ZennoZo.Application.Signing;

/// <summary>
/// Поставщик подписи, который на каждый запрос выбирает местную подпись или подпись через
/// службу по текущему режиму: собирается один раз, на старте, а режим может смениться потом.
/// </summary>
/// <remarks>
/// <para>
/// Режим приходит делегатом и спрашивается при каждом вызове, поэтому его смена действует
/// без перезапуска.
/// </para>
/// <para>
/// <c>serviceMode</c> передаёт вызывающий: от него зависит, во что превращается <c>Auto</c>
/// (см. <see cref="SigningOptions.Resolve"/>).
/// </para>
/// </remarks>
public sealed class SignatureProviderRouter : ISignatureProvider
{
    /// <summary>
    /// The delegate is read on every call and never cached.
    /// </summary>
    private readonly Func<SigningMode> _mode;
    private readonly bool _serviceMode;
    private readonly ISignatureProvider _local;
    private readonly ISignatureProvider _tray;

    public SignatureProviderRouter(
        Func<SigningMode> mode, bool serviceMode, ISignatureProvider local, ISignatureProvider tray)
    {
        _mode = mode;
        _serviceMode = serviceMode;
        _local = local;
        _tray = tray;
    }

    /// <summary>То, что подпишет следующий запрос.</summary>
    public SigningMode EffectiveMode => SigningOptions.Resolve(_mode(), _serviceMode);

    /// <summary>
    /// Resolve never yields Auto, and every mode other than Tray goes to the local provider.
    /// </summary>
    public ISignatureProvider Current => EffectiveMode == SigningMode.Tray ? _tray : _local;

    /// <summary>
    /// Each member resolves Current on its own. If the mode changes between calls, Kind and a
    /// following SignCmsAsync can reach different providers.
    /// </summary>
    public string Kind => Current.Kind;

    public Task<IReadOnlyList<SigningCertificate>> ListCertificatesAsync(CancellationToken ct = default)
        => Current.ListCertificatesAsync(ct);

    public Task<SigningCertificate?> GetCertificateAsync(string thumbprint, CancellationToken ct = default)
        => Current.GetCertificateAsync(thumbprint, ct);

    public Task<SignatureTestReport> TestAsync(string thumbprint, CancellationToken ct = default)
        => Current.TestAsync(thumbprint, ct);

    public Task<SignatureTestReport> TestAsync(string thumbprint, bool includeTestSignature, CancellationToken ct = default)
        => Current.TestAsync(thumbprint, includeTestSignature, ct);

    public Task<SignatureResult> SignCmsAsync(
        string thumbprint, byte[] content, bool detached, CancellationToken ct = default)
        => Current.SignCmsAsync(thumbprint, content, detached, ct);
}
