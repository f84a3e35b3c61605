/*
 * Contract for an electronic document exchange operator, built on the shared regulatory
 * integration contract, where every call wraps its value in RegulatoryResult. The types chain a
 * prepared title from CreateSellerTitleAsync or CreateBuyerTitleAsync into SignTitleAsync, which
 * yields bytes. Sending, correcting and looking up an outgoing document return an EdoSendReceipt.
 * Status, reject and cancel calls return an EdoStatus for a docflow id.
 */
using ZennoZo.Application.Regulation;

namespace ZennoZo.Application.Edo;

public interface IEdoOperatorAdapter : IRegulatoryIntegration
{
    Task<RegulatoryResult<EdoOperatorCapabilities>> GetCapabilitiesAsync(CancellationToken ct = default);
    Task<RegulatoryResult<EdoOrganization>> GetOrganizationAsync(CancellationToken ct = default);
    /// <summary>
    /// The counterparty can be null inside a successful result, which keeps "not found" apart from
    /// a failed call; kpp is optional.
    /// </summary>
    Task<RegulatoryResult<EdoCounterparty?>> FindCounterpartyAsync(string inn, string? kpp = null, CancellationToken ct = default);
    Task<RegulatoryResult<IReadOnlyList<EdoDocumentSummary>>> GetIncomingDocumentsAsync(DateTimeOffset since, CancellationToken ct = default);
    Task<RegulatoryResult<EdoDocumentContent>> GetDocumentAsync(string docflowId, CancellationToken ct = default);
    Task<RegulatoryResult<EdoPreparedTitle>> CreateSellerTitleAsync(EdoSellerTitleRequest request, CancellationToken ct = default);
    Task<RegulatoryResult<EdoPreparedTitle>> CreateBuyerTitleAsync(EdoBuyerTitleRequest request, CancellationToken ct = default);
    Task<RegulatoryResult<byte[]>> SignTitleAsync(EdoPreparedTitle title, CancellationToken ct = default);
    Task<RegulatoryResult<EdoSendReceipt>> SendTitleAsync(EdoSendTitleRequest request, CancellationToken ct = default);

    Task<RegulatoryResult<EdoStatus>> GetStatusAsync(string docflowId, CancellationToken ct = default);

    Task<RegulatoryResult<EdoSendReceipt>> FindOutgoingAsync(EdoOutgoingLookup lookup, CancellationToken ct = default);

    Task<RegulatoryResult<EdoStatus>> RejectAsync(string docflowId, string reason, CancellationToken ct = default);
    Task<RegulatoryResult<EdoSendReceipt>> CorrectAsync(string docflowId, EdoSendTitleRequest correction, CancellationToken ct = default);
    Task<RegulatoryResult<EdoStatus>> CancelAsync(string docflowId, string reason, CancellationToken ct = default);
}
