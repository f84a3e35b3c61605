namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Выделение лота из Mercury stock entry под ZennoZo-операцию.
/// </summary>
public sealed record MercuryAllocation(
    Guid Id,
    Guid SubjectId,
    string Consignment,
    int LineNo,
    Guid ProductId,
    Guid ZennoZoLotId,
    string MercuryStockEntryGuid,
    string MercuryStockEntryUuid,
    decimal AllocatedQuantity,
    string Unit,
    MercuryAllocationPolicy PolicyUsed,
    DateTimeOffset AllocatedAt,
    string AllocatedBy,
    DateOnly? ExpiryDate = null,
    Guid? OperationId = null);
