using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Проверка подписи по правилам <see cref="CmsCheck"/>: один подписант, нужный сертификат, то самое содержимое.
/// </summary>
public sealed class CmsVerifier : ICmsVerifier
{
    public SignatureResult Verify(byte[] cms, byte[] content, bool detached, string thumbprint)
    {
        var problem = CmsCheck.Problem(cms, content, detached, thumbprint);
        return problem is null
            ? SignatureResult.Ok(cms)
            : SignatureResult.Fail("SIGNING_FAILED", "Подпись не годится: " + problem + ".");
    }
}
