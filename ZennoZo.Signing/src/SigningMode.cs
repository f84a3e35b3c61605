namespace ZennoZo.Signing;

// Где подписывается: здесь же, через трей или как выйдет.
public enum SigningMode
{
    /// <summary>
    /// Auto lets the program choose between local and tray signing.
    /// </summary>
    Auto,
    Local,
    Tray
}
