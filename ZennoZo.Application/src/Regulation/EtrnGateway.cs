namespace ZennoZo.Application.Regulation;

using ZennoZo.Domain.Etrn;

/// <summary>
/// One unsigned title of an ETrN document, with its idempotency key, the
/// provider's document id when already known, the XML payload and the
/// certificate used for signing.
/// </summary>
public sealed record EtrnUnsignedTitle(
    Guid IdempotencyKey,
    string? ProviderDocumentId,
    EtrnTitleKind Kind,
    string FileName,
    byte[] Xml,
    string CertificateThumbprint);

/// <summary>
/// Receipt of one title's submission: the provider's title id, the mapped
/// status and the provider's status as received.
/// </summary>
public sealed record EtrnTitleReceipt(
    string? ProviderTitleId,
    EtrnRemoteTitleStatus Status,
    string? ProviderStatus = null);

/// <summary>
/// One title of the inquired document: kind, status, and provider id /
/// message per title when present.
/// </summary>
public sealed record EtrnRemoteTitle(
    EtrnTitleKind Kind,
    EtrnRemoteTitleStatus Status,
    string? ProviderTitleId = null,
    string? ProviderStatus = null,
    string? Message = null,
    DateTimeOffset? At = null);

/// <summary>
/// Status of an already-submitted ETrN document with its titles.
/// </summary>
public sealed record EtrnRemoteStatus(
    string ProviderDocumentId,
    EtrnRemoteDocumentStatus Status,
    IReadOnlyList<EtrnRemoteTitle> Titles,
    string? ProviderStatus = null,
    string? Message = null,
    string? WaybillUid = null)
{
    /// <summary>The title of the given kind, if the provider returned it.</summary>
    public EtrnRemoteTitle? Title(EtrnTitleKind kind) => Titles.FirstOrDefault(t => t.Kind == kind);
}

/// <summary>
/// ETrN document found in the register, with number, date, status and parties.
/// </summary>
public sealed record EtrnRemoteDocument(
    string ProviderDocumentId,
    string? Number,
    DateOnly? Date,
    EtrnRemoteStatus Status,
    RegulatoryParty? Shipper = null,
    RegulatoryParty? Consignee = null,
    RegulatoryParty? Carrier = null);
