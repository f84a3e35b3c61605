using System.Security.Cryptography;
using System.Text;

namespace ZennoZo.Application.Security;

/// <summary>
/// Коды привязки и токены устройств. Токен выдаётся один раз и в открытом виде нигде не
/// хранится: в БД лежит только его хеш.
/// </summary>
public static class DeviceTokens
{
    /// <summary>Префикс, по которому <c>DeviceService</c> отличает токен устройства.</summary>
    public const string Prefix = "sks_";

    /// <summary>Короткий код привязки из шести цифр — его вводят на телефоне.</summary>
    public static string GeneratePairingCode() =>
        RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>Новый токен устройства: префикс и 32 случайных байта в base64url.</summary>
    public static string Generate() =>
        Prefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>SHA-256 токена в нижнем регистре hex — то, что хранится и ищется.</summary>
    public static string Hash(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
