using System.Security.Cryptography;
using System.Text;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// Stable fact/entity ids and the SU-scoped parent code identity used during outbound
/// execution and reconciliation. Fact ids are deterministic — derived from the task and
/// the fact's stable natural key — so re-applying the identical intent/event yields the
/// SAME id (the idempotent-by-id requirement applied to shipment data), while genuinely
/// conflicting device histories fail on the dead/alias axes rather than by id.
/// </summary>
public static class OutboundCodes
{
    /// <summary>
    /// The scan field decides the kind (an inventory id = an inventory alias; a GS1 SU parent
    /// code = a code of the allocated unit), so the wire still never propagates a caller
    /// identity kind.
    /// </summary>
    public static string Identity(string scannedOrIdentity) =>
        ScanCodeParser.Parse(scannedOrIdentity).IdentityKey ?? scannedOrIdentity.Trim();

    /// <summary>
    /// The same scope and name always give the same id.
    /// </summary>
    public static Guid DerivedId(Guid scope, string name)
    {
        // "N" writes the scope as 32 hex digits without hyphens, so each pair hashes one fixed
        // text.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{scope:N}:{name}"));
        // A Guid holds 16 bytes, so half the 32-byte hash is kept.
        return new Guid(bytes.AsSpan(0, 16));
    }
}
