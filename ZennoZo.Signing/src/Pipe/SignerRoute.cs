/*
 * Describes where a signing request should go, or the result to use instead of routing it.
 */
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.Pipe;

public sealed record SignerRoute(string? PipeName, string? Sid, CertificateOwner? Owner, SignatureResult? Result)
{
    public static SignerRoute To(string pipe, string sid, CertificateOwner owner) =>
        new(pipe, sid, owner, null);

    /// <summary>
    /// All routing fields stay null, so only Result is set.
    /// </summary>
    public static SignerRoute Not(SignatureResult result) => new(null, null, null, result);
}
