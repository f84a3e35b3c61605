namespace ZennoZo.Signing;

// Какой движок подписи использовать.
public enum SigningStrategy
{
    /// <summary>
    /// CryptoApi is the main engine; Csptest calls the external utility.
    /// </summary>
    CryptoApi,
    Csptest
}
