namespace ZennoZo.Application.Regulation;

/// <summary>
/// Values are set explicitly, so reordering the members does not change their numbers.
/// </summary>
public enum EtrnLookupOutcome
{
    /// <summary>The provider has the document.</summary>
    Found = 0,
    /// <summary>The provider does not have the document.</summary>
    NotFound = 1,
    /// <summary>No answer could be obtained.</summary>
    Unavailable = 2
}
