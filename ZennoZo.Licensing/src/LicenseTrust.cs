using System.Security.Cryptography;
using System.Text.Json;

namespace ZennoZo.Licensing;

/// <summary>
/// The public keys this build trusts to sign licences.
/// </summary>
public sealed class LicenseTrust
{
    /// <summary>The embedded resource that holds the pinned public keys.</summary>
    public const string ResourceName = "ZennoZo.license-public-keys.json";

    private readonly IReadOnlyList<LicenseKey> _keys;

    /// <summary>
    /// The keys are copied into a list, so later changes to the source sequence are not seen.
    /// </summary>
    public LicenseTrust(IEnumerable<LicenseKey> keys) => _keys = keys.ToList();

    public IReadOnlyList<LicenseKey> Keys => _keys;

    /// <summary>The key with this id, or null when the build does not pin it.</summary>
    public LicenseKey? Find(string keyId) => _keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));

    /// <summary>The keys embedded into this build.</summary>
    public static LicenseTrust Embedded => EmbeddedTrust.Value;

    /// <summary>The pinned public keys embedded into this assembly.</summary>
    public static IReadOnlyList<LicenseKey> ReadEmbedded()
    {
        // A missing resource throws rather than yielding an empty trust, which would reject every
        // licence as unknown_key.
        using var stream = typeof(LicenseTrust).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Embedded " + ResourceName + " is missing.");
        // An empty or null keys file yields no keys, so every licence then fails as unknown_key.
        return (JsonSerializer.Deserialize<KeyFile>(stream, LicenseJson.Options)
                ?? new KeyFile(Array.Empty<LicenseKey>())).Keys ?? Array.Empty<LicenseKey>();
    }

    /// <summary>
    /// Read once per process on first use; a failure in ReadEmbedded is rethrown on every later
    /// access.
    /// </summary>
    private static readonly Lazy<LicenseTrust> EmbeddedTrust = new(() => new LicenseTrust(ReadEmbedded()));

    private sealed record KeyFile(IReadOnlyList<LicenseKey> Keys);
}
