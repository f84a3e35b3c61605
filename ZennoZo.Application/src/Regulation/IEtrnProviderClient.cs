/*
 * Defines the port through which the application talks to an ETrN provider. It looks up
 * organizations and counterparties by INN with an optional KPP and creates a document from
 * prepared title XML. It then uploads, confirms, cancels or corrects signed titles, and polls
 * statuses and incoming messages. Each title call names its target by the ProviderDocumentId taken
 * from an earlier EtrnRemoteDocumentRef, so CreateDocument must come before the title operations.
 */
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Порт провайдера ЭТрН. Зависимости от поставщика нет — новый провайдер даёт ещё один адаптер
/// за этим портом, без правок домена.
/// </summary>
public interface IEtrnProviderClient
{
    /// <summary>
    /// The result is nullable, so callers must handle a missing organization. The kpp argument may
    /// be null.
    /// </summary>
    Task<EtrnOrganization?> FindOrganizationAsync(string inn, string? kpp, CancellationToken ct);

    /// <summary>YXSKZGroupSearch(ContentType=8); ROAMING/DRAFT/NOT_REGISTERED/CLOSED → Reachable=false до отправки.</summary>
    Task<EtrnCounterparty?> FindCounterpartyAsync(string inn, string? kpp, CancellationToken ct);

    /// <summary>
    /// The returned reference's ProviderDocumentId is the value every later title call and status
    /// query uses.
    /// </summary>
    Task<EtrnRemoteDocumentRef> CreateDocument(EtrnCreateRequest request, CancellationToken ct);

    Task<EtrnRemoteDocumentRef> UploadPrimaryTitle(EtrnSignedTitle title, CancellationToken ct);

    Task<EtrnRemoteDocumentRef> UploadTitle(EtrnSignedTitle title, CancellationToken ct);

    Task<EtrnRemoteDocumentRef> ConfirmTitle(EtrnSignedTitle title, CancellationToken ct);

    /// <summary>Только Cancellation/Destruction. CorrectiveTitle — отдельный путь, здесь не принимается.</summary>
    Task<EtrnRemoteDocumentRef> CancelTitle(EtrnSignedTitle title, CancellationToken ct);

    Task<EtrnRemoteDocumentRef> CancelTitleByRecipient(EtrnSignedTitle title, CancellationToken ct);

    /// <summary>
    /// The corrected title carries its own ProviderDocumentId, while the document being corrected
    /// is passed separately as originalDocumentId.
    /// </summary>
    Task<EtrnRemoteDocumentRef> CorrectTitle(EtrnSignedTitle correctedTitle, string originalDocumentId, CancellationToken ct);

    /// <summary>
    /// This is a batch query: several provider document ids go in one call, and one reference per
    /// known document comes back.
    /// </summary>
    Task<IReadOnlyList<EtrnRemoteDocumentRef>> GetDocumentsStatus(IReadOnlyList<string> providerDocumentIds, CancellationToken ct);

    Task<IReadOnlyList<EtrnIncomingMessage>> GetIncomingMessages(DateTimeOffset since, CancellationToken ct);
}

public sealed record EtrnOrganization(
    string Name,
    string Inn,
    string? Kpp,
    string ParticipantId,
    bool Registered);

/// <summary>Получатель/перевозчик/представительствуемый как контрагент с реестровой проверкой (YXSKZGroupSearch ContentType=8).</summary>
public sealed record EtrnCounterparty(
    string Name,
    string Inn,
    string? Kpp,
    string ParticipantId,
    string Operator,
    bool Reachable);

/// <summary>
/// The optional fields come last and default to null, so callers may leave them out.
/// </summary>
public sealed record EtrnCreateRequest(
    Guid IdempotencyKey,
    string Number,
    DateOnly Date,
    string FileName,
    /// <summary>Готовый title1_v3.xml (EtrnTitleOneBuilder).</summary>
    byte[] Title1Xml,
    string ConsigneeParticipantId,
    string CarrierParticipantId,
    /// <summary>Открепленная подпись; null — неподписанный черновик.</summary>
    byte[]? DetachedSignature = null,
    /// <summary>Представительствуемый, если есть.</summary>
    string? ShipperParticipantId = null);

/// <summary>
/// Only ProviderDocumentId is required; a reference built without a status reads as Sent.
/// </summary>
public sealed record EtrnRemoteDocumentRef(
    string ProviderDocumentId,
    string? ProviderTitleId = null,
    EtrnRemoteTitleStatus Status = EtrnRemoteTitleStatus.Sent,
    string? ProviderStatus = null);

/// <summary>
/// DetachedSignature is not nullable here, unlike in EtrnCreateRequest, so every title passed
/// through these methods carries a signature.
/// </summary>
public sealed record EtrnSignedTitle(
    Guid IdempotencyKey,
    string ProviderDocumentId,
    EtrnTitleKind Kind,
    string FileName,
    byte[] Xml,
    byte[] DetachedSignature);
