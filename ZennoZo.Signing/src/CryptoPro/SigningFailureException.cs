using ZennoZo.Application.Signing;

namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Подпись не получилась: исключение несёт готовый <see cref="SignatureResult"/>, который
/// поставщик подписи отдаёт вызывающему вместо исключения.
/// </summary>
public sealed class SigningFailureException(SignatureResult result) : Exception(result.Message ?? result.Code)
{
    /// <summary>Итог подписи с кодом и текстом ошибки.</summary>
    public SignatureResult Result { get; } = result;
}
