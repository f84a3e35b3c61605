namespace ZennoZo.Adapters.ChestnyZnak.Documents;

/// <summary>
/// A document that cannot be composed from the request — a missing or invalid requisite. The message tells the caller what to fix.
/// </summary>
public sealed class ChestnyZnakDocumentException : Exception
{
    /// <summary>
    /// Code is a stable machine-readable key such as NO_CODES; the message is the human-readable
    /// explanation.
    /// </summary>
    public ChestnyZnakDocumentException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}
