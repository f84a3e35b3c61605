namespace ZennoZo.Domain.Common;

/// <summary>
/// Business-rule violation. Carries a stable code alongside the message so
/// callers can react to the exact reason without parsing strings.
/// </summary>
public sealed class DomainException : Exception
{
    /// <summary>
    /// The code is the stable key callers branch on; the message is only for display.
    /// </summary>
    public DomainException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
