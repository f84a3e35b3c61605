namespace ZennoZo.Signing.CryptoPro;

/// <summary>
/// Снимок состояния ПО КриптоПро на конкретной машине.
/// </summary>
/// <param name="Installed">КриптоПро установлен.</param>
/// <param name="Version">Версия КриптоПро CSP или null, если не установлен.</param>
/// <param name="LicenseSerial">Серийный номер лицензии или null.</param>
/// <param name="LicenseDetail">Подробности о лицензии для диагностики.</param>
public sealed record CryptoProInfo(
    bool Installed,
    string? Version,
    string? LicenseSerial,
    string? LicenseDetail);
