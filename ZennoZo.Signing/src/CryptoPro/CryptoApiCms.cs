using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Основной движок подписи («CryptoApi»): CMS средствами платформы (<see cref="SignedCms"/>) с ключом
/// сертификата из хранилища X509. Коды ошибок CryptoAPI/смарт-карт переводятся в коды подписи
/// (<see cref="Classify"/>) — ими же пользуется и <see cref="CsptestCms"/>.
/// </summary>
/// <param name="pin">PIN ключа (Signing:Pin); передаётся ключу CNG в Windows.</param>
/// <param name="allowPinPrompt">Можно ли показать окно PIN; нельзя — подпись «молча» или ошибка.</param>
public sealed class CryptoApiCms(string? pin = null, bool allowPinPrompt = true) : ICmsEngine
{
    public string Name => nameof(SigningStrategy.CryptoApi);

    public void ProbePrivateKey(X509Certificate2 certificate)
    {
        using var key = PrivateKey(certificate);
    }

    public Task<byte[]> SignAsync(X509Certificate2 certificate, string store, byte[] content, bool detached, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var key = PrivateKey(certificate);
        try
        {
            // Как у csptest -add -addsigtime: сертификат подписанта и время подписи входят в CMS.
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate, key)
            {
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            var cms = new SignedCms(new ContentInfo(content), detached);
            cms.ComputeSignature(signer, silent: !allowPinPrompt);
            return Task.FromResult(cms.Encode());
        }
        catch (CryptographicException ex)
        {
            throw new SigningFailureException(Classify(ex.HResult, ex.Message));
        }
    }

    /// <summary>Закрытый ключ сертификата; без ключа или с ключом, который .NET не открывает, — <see cref="SigningFailureException"/>.</summary>
    private AsymmetricAlgorithm PrivateKey(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            throw new SigningFailureException(SignatureResult.Waiting("TOKEN_NOT_PRESENT",
                "У сертификата нет доступного закрытого ключа (носитель не вставлен?)."));
        }

        AsymmetricAlgorithm? key;
        try
        {
            key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey()
                  ?? (AsymmetricAlgorithm?)certificate.GetECDsaPrivateKey()
                  ?? certificate.GetDSAPrivateKey();
        }
        catch (CryptographicException ex)
        {
            throw new SigningFailureException(Classify(ex.HResult, ex.Message));
        }

        if (key is null)
        {
            throw new SigningFailureException(SignatureResult.Fail("ALGORITHM_UNSUPPORTED",
                $"Движок CryptoApi не подписывает ключом «{SigningCertificates.KeyAlgorithm(certificate)}»; для ГОСТ — Signing:Strategy = Csptest."));
        }

        if (!string.IsNullOrEmpty(pin) && OperatingSystem.IsWindows())
        {
            // PIN носителя передаётся ключу CNG свойством NCRYPT_PIN_PROPERTY.
            CngKey? cng = key switch { RSACng r => r.Key, ECDsaCng e => e.Key, DSACng d => d.Key, _ => null };
            cng?.SetProperty(new CngProperty("SmartCardPin", Encoding.Unicode.GetBytes(pin + '\0'), CngPropertyOptions.None));
        }

        return key;
    }

    /// <summary>
    /// Код ошибки CryptoAPI / PC/SC (HRESULT) → итог подписи с кодом, понятным вызывающим;
    /// нераспознанный код — SIGNING_FAILED с текстом <paramref name="logTail"/>.
    /// </summary>
    public static SignatureResult Classify(int hresult, string logTail)
    {
        var hex = $"0x{hresult:X8}";
        return unchecked((uint)hresult) switch
        {
            0x8010006B => SignatureResult.Fail("PIN_WRONG", $"Неверный PIN носителя ({hex})."),
            0x8010006C => SignatureResult.Fail("PIN_LOCKED", $"PIN носителя заблокирован ({hex})."),
            0x8010006E or 0x80090022 => SignatureResult.Waiting("PIN_REQUIRED",
                $"Нужен PIN носителя, а ввести его некому или ввод отменён ({hex})."),
            0x8010000C or 0x80100069 or 0x8010002E or 0x80100017 or 0x80090016 or 0x8009000D => SignatureResult.Waiting(
                "TOKEN_NOT_PRESENT", $"Ключ не найден: носитель не вставлен или контейнер недоступен ({hex})."),
            0x800B0101 => SignatureResult.Fail("CERTIFICATE_EXPIRED", $"Срок действия сертификата истёк ({hex})."),
            0x800B010C or 0x80092010 => SignatureResult.Fail("CERTIFICATE_REVOKED", $"Сертификат отозван ({hex})."),
            0x80092004 => SignatureResult.Fail("CERTIFICATE_NOT_FOUND", $"Сертификат не найден ({hex})."),
            0x80090008 or 0x80090029 or 0x80091002 => SignatureResult.Fail("ALGORITHM_UNSUPPORTED",
                $"Алгоритм ключа не поддерживается ({hex})."),
            0x80090014 or 0x80090017 or 0x8009001D or 0x8009001E => SignatureResult.Fail("CSP_NOT_INSTALLED",
                $"Криптопровайдер ключа не установлен ({hex})."),
            _ => SignatureResult.Fail("SIGNING_FAILED", $"Подпись не получилась ({hex}): {logTail}")
        };
    }
}
