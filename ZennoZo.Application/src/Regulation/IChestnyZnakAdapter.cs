/*
 * Contract for Chestny ZNAK calls: checking marking codes singly or in batch against an optional
 * expectation, reading code status, fetching a product by GTIN, and submitting documents with
 * status tracking.
 */
using ZennoZo.Application.Edo;

namespace ZennoZo.Application.Regulation;

public interface IChestnyZnakAdapter : IRegulatoryIntegration
{
    Task<RegulatoryResult<MarkingCodeCheck>> CheckCodeAsync(string code, CodeExpectation? expectation = null, CancellationToken ct = default);
    Task<RegulatoryResult<IReadOnlyList<MarkingCodeCheck>>> CheckCodesAsync(IReadOnlyCollection<string> codes, CodeExpectation? expectation = null, CancellationToken ct = default);
    Task<RegulatoryResult<MarkingCodeInfo>> GetCodeStatusAsync(string code, CancellationToken ct = default);
    Task<RegulatoryResult<RegulatedProduct>> GetProductAsync(string gtin, CancellationToken ct = default);
    Task<RegulatoryResult<RegulatoryOperationReceipt>> SubmitDocumentAsync(RegulatoryDocumentRequest request, CancellationToken ct = default);
    Task<RegulatoryResult<RegulatoryOperationStatus>> GetOperationStatusAsync(string operationId, string? productGroup = null, CancellationToken ct = default);

    /// <summary>
    /// PrepareDocument is synchronous. Its result goes to SignDocumentAsync for bytes, then with
    /// those bytes and a caller-supplied idempotency key to SubmitPreparedAsync, as a stepwise
    /// alternative to SubmitDocumentAsync.
    /// </summary>
    RegulatoryResult<PreparedRegulatoryDocument> PrepareDocument(RegulatoryDocumentRequest request);
    Task<RegulatoryResult<byte[]>> SignDocumentAsync(PreparedRegulatoryDocument document, CancellationToken ct = default);
    Task<RegulatoryResult<RegulatoryOperationReceipt>> SubmitPreparedAsync(PreparedRegulatoryDocument document, byte[] signature, Guid idempotencyKey, CancellationToken ct = default);
    /// <summary>
    /// Finds a submission through a lookup object rather than an operation id.
    /// </summary>
    Task<RegulatoryResult<RegulatoryOperationStatus>> FindSubmittedAsync(RegulatoryDocumentLookup lookup, CancellationToken ct = default);
}
