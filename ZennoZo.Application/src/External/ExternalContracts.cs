using System.Text.Json;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;

namespace ZennoZo.Application.External;

/// <summary>
/// The frozen body of one external request — the *only* form the work queue or a regulatory
/// reader may touch after the rules run.
/// </summary>
/// <remarks>
/// External APIs sign the body, so the <i>exact bytes signed</i> are
/// the ones recorded here and the ones stored in the handoff package; later regulation changes
/// and later reads use this copy, never a rebuild from the live workspace.
/// </remarks>
/// <param name="Body">The chosen body's compact JSON bytes.</param>
/// <param name="BodySha256">Its SHA-256, for the same reason the deliverables carry one.</param>
public sealed record FrozenRequest(byte[] Body, string BodySha256, string FileName,
    string ContentType, JsonElement Metadata)
{
    /// <summary>True while the bytes still match the hash.</summary>
    public bool Intact => ExternalHash.Sha256(Body) == BodySha256;
}

/// <summary>The prepared content a requirement signs over — bytes, their hash, and a reference.</summary>
public sealed record PreparedContent(byte[] Content, string Sha256, string Reference,
    string FileName);

/// <summary>Bytes and signature together — what an attachment signature yields for the transport.</summary>
public sealed record SignedRequest(byte[] Content, byte[] Signature, string Reference,
    string FileName);

/// <summary>
/// What the regulation asks the sender to place on a request — resolved at the consuming
/// boundary (the <see cref="ExternalOperationCoordinator"/> on send, the package assembler and the verify
/// helper on fallback), never baked into the request body.
/// </summary>
public sealed record SignatureRequirement
{
    /// <summary>No signature — the channel ships provenance concretely instead.</summary>
    public static SignatureRequirement NotRequired { get; } = new() { Kind = SignatureKind.None };

    /// <summary>How the signature is produced.</summary>
    public SignatureKind Kind { get; private init; }

    /// <summary>The content the signature is over — set when the consumer must sign prepared content.</summary>
    public PreparedContent? Content { get; init; }

    /// <summary>The subject thumbprint (CMS kinds only).</summary>
    public string? Thumbprint { get; private init; }

    /// <summary>Whether the CMS signature is detached (true) or attached (CMS kinds only).</summary>
    public bool Detached { get; private init; } = true;

    /// <summary>What the signature proves — audit names it.</summary>
    public string Purpose { get; private init; } = "";

    /// <summary>The in-house signer for a CMS kind, already authorised for <see cref="Purpose"/>.</summary>
    public ISignatureProvider? Signer { get; private init; }

    /// <summary>The signing service for <see cref="SignatureKind.Delegated"/>.</summary>
    public Func<byte[], CancellationToken, Task<RegulatoryResult<byte[]>>>? Sign { get; private init; }

    /// <summary>Builds a CMS requirement, optionally signing prepared content.</summary>
    public static SignatureRequirement Cms(string thumbprint, string purpose, bool detached = true,
        ISignatureProvider? signer = null, PreparedContent? content = null) => new()
    {
        Kind = SignatureKind.Cms, Thumbprint = thumbprint, Purpose = purpose,
        Detached = detached, Signer = signer, Content = content
    };

    /// <summary>Builds a delegated-signature requirement, optionally signing prepared content.</summary>
    public static SignatureRequirement Delegated(string purpose,
        Func<byte[], CancellationToken, Task<RegulatoryResult<byte[]>>> sign,
        PreparedContent? content = null) => new()
    {
        Kind = SignatureKind.Delegated, Purpose = purpose, Sign = sign, Content = content
    };
}

/// <summary>
/// What a send attempt returns: the external service's own reference, and whether it has
/// already settled the matter.
/// </summary>
/// <param name="Settled">
/// When true no separate poll is needed and the runner skips straight to the success transition
/// — synchronous-ack operators (the ASK KISM upload) set this; status-polling operators (ISFER)
/// do not, and the item parks for <see cref="IExternalOperationHandler.PollAsync"/> to finish it.
/// </param>
public sealed record ExternalSubmission(string ExternalReference, bool Settled = false);

/// <summary>The outcome of one status poll of an external request.</summary>
/// <param name="State"><see cref="ExternalPollState.Processing"/> leaves the item parked for another round.</param>
public sealed record ExternalPollResult(ExternalPollState State, string? ProviderStatus = null,
    IReadOnlyList<string>? Errors = null, string? Note = null)
{
    /// <summary>The provider's own error strings as a sequence; empty when there were none.</summary>
    public IReadOnlyList<string> ErrorList => Errors ?? Array.Empty<string>();
}
