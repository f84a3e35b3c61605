using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Оператор ТрН (ГИС ЭПД). Грузоотправитель создаёт и подписывает ТрН и
/// передаёт её оператору; стороны перевозки подают свои титулы, входящие
/// документы и события читаются через оператора.
/// </summary>
public interface IEtrnOperatorAdapter : IRegulatoryIntegration
{
    /// <summary>
    /// Reports what this operator supports, so callers can check before using optional calls.
    /// </summary>
    Task<RegulatoryResult<EtrnOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the organization this adapter acts for at the operator.
    /// </summary>
    Task<RegulatoryResult<EtrnOrganization>> GetOrganizationAsync(CancellationToken ct = default);

    /// <summary>
    /// Looks a counterparty up by INN, with KPP optional when the INN alone is given.
    /// </summary>
    Task<RegulatoryResult<EtrnCounterparty>> FindCounterpartyAsync(
        string inn, string? kpp = null, CancellationToken ct = default);

    /// <summary>
    /// Создаёт транспортную накладную у оператора.
    /// </summary>
    Task<RegulatoryResult<EtrnRemoteDocumentRef>> CreateTransportDocumentAsync(
        EtrnCreateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Reads the document by the operator's own identifier, not by a local one.
    /// </summary>
    Task<RegulatoryResult<EtrnRemoteDocument>> GetDocumentAsync(
        string providerDocumentId, CancellationToken ct = default);

    /// <summary>
    /// Returns only the status, without loading the whole document.
    /// </summary>
    Task<RegulatoryResult<EtrnRemoteStatus>> GetStatusAsync(
        string providerDocumentId, CancellationToken ct = default);

    /// <summary>
    /// Передаёт оператору уже подписанный титул.
    /// </summary>
    Task<RegulatoryResult<EtrnTitleReceipt>> SubmitTitleAsync(
        EtrnSignedTitle title, CancellationToken ct = default);

    /// <summary>
    /// Подписывает титул и передаёт его в том же вызове.
    /// </summary>
    Task<RegulatoryResult<EtrnTitleReceipt>> SignAndSubmitTitleAsync(
        EtrnUnsignedTitle title, CancellationToken ct = default);

    /// <summary>
    /// Reads incoming documents received from the given moment on.
    /// </summary>
    Task<RegulatoryResult<IReadOnlyList<EtrnRemoteDocument>>> GetIncomingAsync(
        DateTimeOffset since, CancellationToken ct = default);

    /// <summary>
    /// A reason is required; the result is the status the operator reports after the request.
    /// </summary>
    Task<RegulatoryResult<EtrnRemoteStatus>> CancelAsync(
        string providerDocumentId, string reason, CancellationToken ct = default);

    /// <summary>
    /// Чтение событий ТрН по курсору.
    /// </summary>
    Task<RegulatoryResult<EtrnEventBatch>> SubscribeEventsAsync(
        string cursor, CancellationToken ct = default);

    /// <summary>
    /// Справочный запрос о поданном документе.
    /// </summary>
    Task<RegulatoryResult<EtrnLookupResult>> LookupSubmissionAsync(
        EtrnSubmissionLookup lookup, CancellationToken ct = default);

    /// <summary>
    /// Скачивает файл титула документа указанного вида (<see cref="EtrnTitleKind"/>).
    /// </summary>
    Task<RegulatoryResult<EtrnTitleFileContent>> GetTitleFileAsync(
        string providerDocumentId,
        EtrnTitleKind kind,
        CancellationToken ct = default);
}
