using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
namespace ZennoZo.Signing;
/// <summary>
/// Проверка полученной подписи ДО отправки её в ЧЗ: т.е. то, что скажется на всех запросах
/// сессии, проверяется до первого из них, а не после, когда поправить уже нельзя.
/// </summary>
public static class CmsCheck
{
    /// <summary>
    /// Проблема, из-за которой такую подпись нельзя отдавать в ЧЗ; <c>null</c>, если подпись
    /// годится.
    /// </summary>
    public static string? Problem(byte[] cms, byte[] content, bool detached, string thumbprint)
    {
        try
        {
            // A detached signature carries no content, so the requested bytes must be supplied
            // before Decode. An attached one brings its own content.
            var signed = detached
                ? new SignedCms(new ContentInfo(content), detached: true)
                : new SignedCms();
            signed.Decode(cms);

            // Zero signers is rejected here as well as several.
            if (signed.SignerInfos.Count != 1)
                return $"в подписи {signed.SignerInfos.Count} подписантов вместо одного";

            X509Certificate2? signer = signed.SignerInfos[0].Certificate;
            if (signer is null)
                return "в подписи нет сертификата подписанта";

            // The comparison ignores case, so upper- and lower-case hex thumbprints both match.
            if (!signer.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                return $"подписано другим сертификатом ({signer.Thumbprint})";

            // В отсоединённой подписи содержимое передаём мы сами - сверять не с чем,
            // присоединённую сверяем с содержимым, ради которого её и просили
            if (!detached && !content.AsSpan().SequenceEqual(signed.ContentInfo.Content.AsSpan()))
                return "подписанное содержимое не совпадает с запрошенным";

            return null;
        }
        catch (CryptographicException ex)
        {
            // Decode reports unparseable input with this exception. It becomes a reason string and
            // is not rethrown.
            return "подпись не разбирается как CMS: " + ex.Message;
        }
    }
}
