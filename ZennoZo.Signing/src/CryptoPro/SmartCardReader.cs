namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Считыватель смарт-карты, видимый системе.
/// </summary>
/// <param name="Name">Имя считывателя.</param>
/// <param name="CardPresent">Сейчас в считывателе есть карта.</param>
public sealed record SmartCardReader(string Name, bool CardPresent);
