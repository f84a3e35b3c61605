/*
 * Checks signed rule packs from end to end. Pack assembles a pack in the shape the verifier reads:
 * a JSON manifest with the rules' SHA-256 and length, an ECDSA P-256 signature over the manifest's
 * UTF-8 bytes, and the rules as Base64. Trust builds the key list that RulePack.Verify checks
 * against. One test opens a good pack, and the other feeds six broken packs and expects each to be
 * refused with its own code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZennoZo.Application.Regulation.Planning.RulePacks;

namespace ZennoZo.Tests.Application;

/// <summary>A key made and trusted in this test alone signs the packs.</summary>
public sealed class RulePackTests
{
    /// <summary>
    /// A single Required rule; its version must equal the manifest's version, which the
    /// VersionMismatch case changes.
    /// </summary>
    const string Rules = """
        {"version":"2026.1","rules":[{"id":"edo.buyer","system":"Edo","operation":"UPD_BUYER_TITLE","outcome":"Required",
          "events":["ReceiptAccepted"],"title":"t","explanation":"e","source":"s"}]}
        """;

    /// <summary>
    /// Each optional argument breaks one thing: the signing key, the rules text, the manifest
    /// version, or the manifest after signing through tamperManifest.
    /// </summary>
    static byte[] Pack(ECDsa key, string keyId = "test", string rules = Rules, string? manifestVersion = null,
        Func<string, string>? tamperManifest = null)
    {
        var bytes = Encoding.UTF8.GetBytes(rules);
        var manifest = JsonSerializer.Serialize(new
        {
            format = RulePack.Format, version = manifestVersion ?? "2026.1", effectiveFrom = DateTimeOffset.UnixEpoch,
            createdAt = DateTimeOffset.UnixEpoch, sources = new[] { "test" }, rulesSha256 = RulePack.Sha256(bytes),
            rulesLength = bytes.Length, keyId,
        });
        // The signature covers the manifest as serialized here. tamperManifest runs only
        // afterwards, so any edit it makes leaves the signature invalid.
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256));
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = RulePack.Format, manifest = tamperManifest?.Invoke(manifest) ?? manifest,
            rules = Convert.ToBase64String(bytes), signature = new { keyId, algorithm = RulePack.Algorithm, value = signature },
        });
    }

    /// <summary>
    /// Exports the public key as SubjectPublicKeyInfo in Base64 under key id "test", the id Pack
    /// writes by default; revoked marks that key as withdrawn.
    /// </summary>
    static RulePackTrust Trust(ECDsa key, bool revoked = false) =>
        new([new RulePackKey("test", RulePack.Algorithm, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), revoked)]);

    [Fact]
    public void A_signed_pack_yields_its_rules()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pack = Pack(key);

        var verified = RulePack.Verify(pack, Trust(key));

        Assert.Equal("2026.1", verified.Rules.Version);
        Assert.Equal("UPD_BUYER_TITLE", Assert.Single(verified.Rules.Rules).Operation);
        // PackSha256 is the hash of the whole pack bytes, not of the rules alone.
        Assert.Equal(RulePack.Sha256(pack), verified.Rules.PackSha256);
    }

    [Fact]
    public void A_pack_that_fails_a_check_is_refused_with_its_code()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Cases in order: signed by a key not in the list; a revoked key; a manifest edited after
        // signing, which fails as a bad signature rather than a version mismatch; a correctly
        // signed manifest whose version differs from the rules; rules with outcome
        // NeedsConfiguration, refused as invalid; and a lone brace that is not JSON.
        var cases = new (byte[] Pack, RulePackTrust Trust, string Code)[]
        {
            (Pack(other), Trust(key), RulePackCodes.BadSignature),
            (Pack(key), Trust(key, revoked: true), RulePackCodes.KeyRevoked),
            (Pack(key, tamperManifest: m => m.Replace("2026.1", "2026.2")), Trust(key), RulePackCodes.BadSignature),
            (Pack(key, manifestVersion: "2026.2"), Trust(key), RulePackCodes.VersionMismatch),
            (Pack(key, rules: Rules.Replace("\"Required\"", "\"NeedsConfiguration\"")), Trust(key), RulePackCodes.InvalidRules),
            ("{"u8.ToArray(), Trust(key), RulePackCodes.Malformed),
        };
        foreach (var (pack, trust, code) in cases)
            Assert.Equal(code, Assert.Throws<RulePackException>(() => RulePack.Verify(pack, trust)).Code);
    }
}
