using System.Reflection;
using System.Text.Json;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Trust anchors for verifying signed rule packs. Keys are public and
/// ship with the app. Multiple key ids allow rotation.
/// </summary>
public sealed class RulePackTrust
{
    public const string ResourceName = "ZennoZo.rule-pack-keys.json";

    private readonly IReadOnlyList<RulePackKey> _keys;

    public RulePackTrust(IEnumerable<RulePackKey> keys) => _keys = keys.ToList();

    public IReadOnlyList<RulePackKey> Keys => _keys;

    /// <summary>
    /// Ordinal match on key id. If ids repeat, the first listed key wins. Returns null when no key
    /// has the id.
    /// </summary>
    public RulePackKey? Find(string keyId) =>
        _keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.Ordinal));

    /// <summary>The keys embedded at build time.</summary>
    public static RulePackTrust Embedded => EmbeddedTrust.Value;

    /// <summary>
    /// Lazy caches a failure too, so a missing resource throws on every access to Embedded.
    /// </summary>
    private static readonly Lazy<RulePackTrust> EmbeddedTrust = new(() =>
    {
        using var stream = typeof(RulePackTrust).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException($"Embedded {ResourceName} is missing.");
        // A JSON null document yields an empty trust set instead of failing.
        var file = JsonSerializer.Deserialize<KeyFile>(stream, RulePack.Json) ?? new KeyFile([]);
        // A missing or null "keys" array also gives an empty set, so every Find returns null.
        return new RulePackTrust(file.Keys ?? []);
    });

    private sealed record KeyFile(IReadOnlyList<RulePackKey> Keys);
}
