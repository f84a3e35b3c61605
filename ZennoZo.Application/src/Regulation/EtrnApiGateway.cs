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
/// Only Outcome is required; the provider ids and detail stay null unless the caller sets them.
/// </summary>
public sealed record EtrnLookupResult(
    EtrnLookupOutcome Outcome,
    string? ProviderDocumentId = null,
    string? ProviderTitleId = null,
    string? Detail = null);
