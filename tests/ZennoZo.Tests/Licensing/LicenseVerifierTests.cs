/*
 * Checks LicenseVerifier on its own: Verify runs against a LicenseTrust built in each case, and
 * Validate runs on a LicenseDocument from LicenseRig.Document with one field broken at a time.
 */
using System.Text.Json;
using ZennoZo.Licensing;

namespace ZennoZo.Tests.Licensing;

public sealed class LicenseVerifierTests
{
    /// <summary>
    /// Every envelope is signed with key id k1 and the ECDSA algorithm, so only the document and
    /// the pinned key vary between rows.
    /// </summary>
    static byte[] Envelope(string document) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        format = "zennozo.license-file.v1",
        document,
        signature = new { keyId = "k1", algorithm = "ECDSA-P256-SHA256", value = "AAAA" },
    });

    /// <summary>The pinned entries hold no usable key ("AAAA" is not a public key); none is generated.</summary>
    [Theory]
    [InlineData("license.key_revoked", "ECDSA-P256-SHA256", true, "e30=")]
    [InlineData("license.algorithm", "RSA-PSS-SHA256", false, "e30=")]
    [InlineData("license.malformed", "ECDSA-P256-SHA256", false, "not base64!")]
    [InlineData("license.unknown_key", "ECDSA-P256-SHA256", false, "e30=")]
    public void A_pinned_key_that_cannot_verify_refuses_the_file(string code, string algorithm, bool revoked, string document)
    {
        // With the key id matched, a revoked entry gives key_revoked and a pinned algorithm unlike
        // the envelope's gives license.algorithm. A document that is not Base64 gives malformed,
        // and otherwise the unusable key value ends in unknown_key.
        var trust = new LicenseTrust([new LicenseKey("k1", algorithm, "AAAA", revoked)]);

        Assert.Equal(code, Assert.Throws<LicenseException>(() => LicenseVerifier.Verify(Envelope(document), trust)).Code);
    }

    [Fact]
    public void Validate_refuses_each_broken_field_with_its_code()
    {
        // The one-year document passes first, so each broken copy below differs from a valid
        // document only in the field it replaces.
        var good = LicenseRig.Document("L-1", LicenseRig.Start, 365);
        LicenseVerifier.Validate(good);

        // The rejected cases are: a newer schema, an id over 64 characters, an installation id
        // like "server-1", a binding listing only machine-guid, a binding key with non-hex
        // characters, a blank customer name, an empty validity range, a default IssuedAt, a
        // negative warehouse limit and an empty KeyId.
        var broken = new (LicenseDocument Document, string Code)[]
        {
            (good with { Schema = "zennozo.license.v2" }, "license.schema"),
            (good with { LicenseId = new string('x', 65) }, "license.schema"),
            (good with { InstallationId = "server-1" }, "license.schema"),
            (good with { MachineBinding = new(new string('a', 64), ["machine-guid"]) }, "license.schema"),
            (good with { MachineBinding = new("zz" + new string('a', 62), ["installation-id"]) }, "license.schema"),
            (good with { Customer = new(" ", null) }, "license.schema"),
            (good with { ValidUntil = good.ValidFrom }, "license.dates"),
            (good with { IssuedAt = default }, "license.dates"),
            (good with { Limits = new(Warehouses: -1) }, "license.schema"),
            (good with { KeyId = "" }, "license.schema"),
        };
        foreach (var (document, code) in broken)
            Assert.Equal(code, Assert.Throws<LicenseException>(() => LicenseVerifier.Validate(document)).Code);
    }
}
