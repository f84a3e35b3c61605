namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>The wire document of a rule pack.</summary>
/// <param name="Format">The envelope format.</param>
/// <param name="Manifest">The manifest, as the exact string that was signed.</param>
/// <param name="Rules">The rules file, base64-encoded.</param>
/// <param name="Signature">Algorithm, signing key id and the signature itself.</param>
public sealed record RulePackEnvelope(
    string Format,
    string Manifest,
    string Rules,
    RulePackSignature Signature);

/// <summary>The signature over a pack's manifest.</summary>
public sealed record RulePackSignature(string KeyId, string Algorithm, string Value);
