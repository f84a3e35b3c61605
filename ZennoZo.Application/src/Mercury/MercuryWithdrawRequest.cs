namespace ZennoZo.Application.Mercury;

/// <summary>
/// Input parameters for building a withdraw request.
/// Immutable record containing all metadata and withdrawal details.
/// </summary>
/// <param name="LocalTransactionId">Unique identifier of the transaction in the client application.</param>
/// <param name="Initiator">Login of the person initiating the withdrawal.</param>
/// <param name="VetDocumentUuid">Unique identifier of the veterinary document being withdrawn.</param>
/// <param name="Reason">Reason for withdrawing the document.</param>
/// <param name="WithdrawDate">Date and time when the document is considered withdrawn.</param>
public sealed record MercuryWithdrawRequest(
    string LocalTransactionId,
    string Initiator,
    string VetDocumentUuid,
    string Reason,
    DateTimeOffset WithdrawDate);
