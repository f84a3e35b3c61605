using ZennoZo.Domain.Regulation.Planning;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>A pack whose signature, format and digest have all checked out.</summary>
public sealed record VerifiedRulePack(
    RulePackManifest Manifest,
    byte[] PackBytes,
    byte[] RulesBytes,
    RegulatoryRuleSet Rules,
    string KeyId)
{
    public string Version => Manifest.Version;
    /// <summary>
    /// Lower-cased so the hex digest reads the same whatever case the manifest used.
    /// </summary>
    public string Sha256 => Manifest.RulesSha256.ToLowerInvariant();
}
