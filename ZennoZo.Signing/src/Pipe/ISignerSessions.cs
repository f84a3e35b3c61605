namespace ZennoZo.Signing.Pipe;

// Сведения о сеансах вошедших пользователей.
public interface ISignerSessions
{
    bool AnyActive();
    /// <summary>
    /// null means the sign-in state of this SID could not be determined.
    /// </summary>
    bool? IsSignedIn(string sid);
}
