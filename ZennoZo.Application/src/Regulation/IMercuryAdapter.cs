using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Меркурий (ВетИС): подача заявлений и получение их результатов, чтение ВСД
/// и записей журнала продукции выбранной площадки.
/// </summary>
public interface IMercuryAdapter : IRegulatoryIntegration
{
    /// <summary>
    /// Submission returns a ticket whose application id is later passed to
    /// ReceiveApplicationResultAsync.
    /// </summary>
    Task<RegulatoryResult<MercuryApplicationTicket>> SubmitApplicationAsync(
        MercurySubmission submission, CancellationToken ct = default);

    /// <summary>
    /// May return a status that is not final yet, so callers poll until Completed or Rejected.
    /// </summary>
    Task<RegulatoryResult<MercuryApplicationOutcome>> ReceiveApplicationResultAsync(
        string applicationId, CancellationToken ct = default);

    // — Документы выбранной площадки —

    Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListIncomingVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default);

    /// <summary>
    /// Every Mercury read is scoped to one enterprise GUID.
    /// </summary>
    Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListOutgoingVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default);

    /// <summary>ВСД по уникальному номеру на выбранной площадке.</summary>
    Task<RegulatoryResult<MercuryVetDocument>> GetVetDocumentAsync(
        string uuid, string enterpriseGuid, CancellationToken ct = default);

    // — Запись журнала продукции —

    Task<RegulatoryResult<MercuryStockEntry>> GetStockEntryAsync(
        string guid, string enterpriseGuid, CancellationToken ct = default);

    /// <summary>
    /// Lists all stock entries of the given enterprise.
    /// </summary>
    Task<RegulatoryResult<IReadOnlyList<MercuryStockEntry>>> ListStockEntriesAsync(
        string enterpriseGuid, CancellationToken ct = default);
}
