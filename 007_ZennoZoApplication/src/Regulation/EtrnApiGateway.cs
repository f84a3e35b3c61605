using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// One recorded submission, used as a lookup key into the provider.
/// </summary>
public sealed record EtrnSubmissionLookup(
    Guid IdempotencyKey,
    string? ProviderDocumentId,
    EtrnTitleKind Kind,
    string FileName,
    string XmlSha256,
    DateTimeOffset? SentAt);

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

/// <summary>
/// Only Outcome is required; the provider ids and detail stay null unless the caller sets them.
/// </summary>
public sealed record EtrnLookupResult(
    EtrnLookupOutcome Outcome,
    string? ProviderDocumentId = null,
    string? ProviderTitleId = null,
    string? Detail = null);
