using System.Security.Cryptography;

namespace ZennoZo.Application.External;

/// <summary>Хэши замороженных данных.</summary>
public static class ExternalHash
{
    /// <summary>
    /// SHA-256 шестнадцатеричными цифрами в верхнем регистре — так же, как хранилище считает хэш
    /// содержимого шага, с которым координатор сверяет его перед отправкой.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
