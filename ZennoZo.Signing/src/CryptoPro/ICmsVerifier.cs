/*
 * Checks a CMS signature over content for a certificate thumbprint, returning a SignatureResult.
 */
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

// Проверка подписи CMS.
public interface ICmsVerifier
{
    SignatureResult Verify(byte[] cms, byte[] content, bool detached, string thumbprint);
}
