namespace ZennoZo.Signing.CryptoPro;

// Окружение КриптоПро на машине: сведения об установке и подключённые считыватели смарт-карт.
public interface ICryptoProEnvironment
{
    /// <summary>
    /// Describes the installed CryptoPro for diagnostics and setup checks.
    /// </summary>
    CryptoProInfo DescribeCryptoPro();
    IReadOnlyList<SmartCardReader> Readers();
}
