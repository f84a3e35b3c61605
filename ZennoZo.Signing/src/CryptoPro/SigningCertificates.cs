using System.Security.Cryptography.X509Certificates;
using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Общие правила для сертификатов подписи: хранилище по имени из настроек и отпечаток в одном написании.
/// </summary>
public static class SigningCertificates
{
    /// <summary>
    /// Хранилище по имени из <see cref="SigningOptions.Stores"/>: «LocalMachine» — машины, всё остальное — пользователя.
    /// </summary>
    public static StoreLocation Location(string store) =>
        string.Equals(store?.Trim(), nameof(StoreLocation.LocalMachine), StringComparison.OrdinalIgnoreCase)
            ? StoreLocation.LocalMachine
            : StoreLocation.CurrentUser;

    /// <summary>
    /// Отпечаток без пробелов и разделителей, заглавными буквами: только шестнадцатеричные знаки.
    /// </summary>
    public static string Normalize(string? thumbprint) =>
        new string((thumbprint ?? "").Where(char.IsAsciiHexDigit).ToArray()).ToUpperInvariant();

    /// <summary>ГОСТ Р 34.10-2001: Честный ЗНАК и операторы его больше не принимают.</summary>
    public const string Gost2001Oid = "1.2.643.2.2.19";

    /// <summary>Сводка сертификата из хранилища <paramref name="store"/> для списков и проверок.</summary>
    public static SigningCertificate Describe(X509Certificate2 certificate, string store, string? sessionUser)
    {
        string? inn = null, innLe = null, ogrn = null, ogrnIp = null, commonName = null;
        foreach (var rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (rdn.HasMultipleElements) continue;
            var value = rdn.GetSingleElementValue();
            switch (rdn.GetSingleElementType().Value)
            {
                case "1.2.643.3.131.1.1": inn = value; break;   // ИНН
                case "1.2.643.100.4": innLe = value; break;     // ИНН ЮЛ
                case "1.2.643.100.1": ogrn = value; break;      // ОГРН
                case "1.2.643.100.5": ogrnIp = value; break;    // ОГРНИП
                case "2.5.4.3": commonName = value; break;      // CN
            }
        }

        return new SigningCertificate(
            Normalize(certificate.Thumbprint),
            certificate.Subject,
            certificate.Issuer,
            new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
            KeyAlgorithm(certificate),
            certificate.HasPrivateKey,
            Inn: innLe ?? inn,
            Ogrn: ogrn ?? ogrnIp,
            OwnerName: commonName,
            Store: store,
            SessionUser: sessionUser);
    }

    /// <summary>Алгоритм ключа по OID: ГОСТ — по-русски, остальное — как называет его платформа.</summary>
    public static string KeyAlgorithm(X509Certificate2 certificate)
    {
        var oid = certificate.PublicKey.Oid;
        return oid.Value switch
        {
            "1.2.643.7.1.1.1.1" => "ГОСТ Р 34.10-2012 (256)",
            "1.2.643.7.1.1.1.2" => "ГОСТ Р 34.10-2012 (512)",
            Gost2001Oid => "ГОСТ Р 34.10-2001",
            _ => oid.FriendlyName ?? oid.Value ?? "?"
        };
    }

    /// <summary>Ключ по ГОСТ (OID из дерева 1.2.643).</summary>
    public static bool IsGost(X509Certificate2 certificate) =>
        certificate.PublicKey.Oid.Value?.StartsWith("1.2.643.", StringComparison.Ordinal) == true;
}
