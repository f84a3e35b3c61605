using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation;

/// <summary>
/// Only TaskId, ShipmentDocumentId, SenderInn and TransferDate are required; the optional fields
/// default to null, and Transaction to BusinessTransaction.Domestic.
/// </summary>
public sealed record ChestnyZnakAcceptancePlan(
    Guid TaskId,
    string ShipmentDocumentId,
    string SenderInn,
    DateTimeOffset TransferDate,
    string? ProductGroup = null,
    string? DocumentNumber = null,
    DateTimeOffset? DocumentDate = null,
    string? TurnoverType = null,
    BusinessTransaction Transaction = BusinessTransaction.Domestic,
    string? SenderCountry = null);

public sealed record ChestnyZnakAcceptancePlanResult(
    OperationExecution Operation,
    bool Created,
    IReadOnlyList<string> Skipped);
