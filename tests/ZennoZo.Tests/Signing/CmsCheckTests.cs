/*
 * Builds CMS signatures with SignedCms over StoreCertificate certificates and checks
 * CmsCheck.Problem on them. Problem returns null for a matching signer and content, and otherwise
 * a message: one for another certificate's thumbprint, one for changed content, one naming two
 * signers, and one for bytes that do not parse as CMS.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ZennoZo.Signing;

namespace ZennoZo.Tests.Signing;

/// <summary>CmsCheck refuses a signature that must not go on to Честный ЗНАК.</summary>
public sealed class CmsCheckTests
{
    [Fact]
    public void Finds_a_wrong_signer_a_wrong_content_and_a_second_signer()
    {
        using var a = new StoreCertificate("signer A");
        using var b = new StoreCertificate("signer B");
        byte[] content = [1, 2, 3], other = [1, 2, 4];

        var one = Sign(content, a.Certificate);
        Assert.Null(CmsCheck.Problem(one, content, false, a.Thumbprint));
        Assert.Contains("другим сертификатом", CmsCheck.Problem(one, content, false, b.Thumbprint));
        Assert.Contains("не совпадает", CmsCheck.Problem(one, other, false, a.Thumbprint));
        Assert.Contains("2 подписантов", CmsCheck.Problem(Sign(content, a.Certificate, b.Certificate), content, false, a.Thumbprint));
        Assert.Contains("не разбирается", CmsCheck.Problem(content, content, false, a.Thumbprint));
    }

    /// <summary>
    /// Builds an attached signature, since detached is false, and adds one signer per certificate,
    /// so passing two certificates yields two signers.
    /// </summary>
    static byte[] Sign(byte[] content, params X509Certificate2[] signers)
    {
        var cms = new SignedCms(new ContentInfo(content), detached: false);
        foreach (var signer in signers) cms.ComputeSignature(new CmsSigner(signer));
        return cms.Encode();
    }
}
