using ZennoZo.Domain.Tasks;

namespace ZennoZo.Domain.Receiving;

/// <summary>Результат построчного зачёта.</summary>
public sealed record ReceiptResultLine(
    int LineNo,
    Guid ProductId,
    string ProductName,
    string Gtin,
    string Unit,
    decimal Expected,
    decimal Accepted,
    decimal Quarantined,
    decimal Damaged,
    decimal Rejected,
    decimal Missing,
    IReadOnlyList<ReceiptCode> AcceptedCodes,
    IReadOnlyList<ReceiptCode> QuarantinedCodes,
    IReadOnlyList<ReceiptCode> DamagedCodes,
    IReadOnlyList<ReceiptCode> RejectedCodes)
{
    /// <summary>Принято ли ровно ожидаемое количество без карантина, брака, отказов и недостачи.</summary>
    public bool IsClean => Accepted == Expected && Quarantined == 0 && Damaged == 0 && Rejected == 0 && Missing == 0;
}

/// <summary>Расхождение, найденное при приёмке.</summary>
public sealed record ReceiptResultDiscrepancy(
    DiscrepancyType Type,
    int? LineNo,
    decimal Quantity,
    DiscrepancyResolution? Resolution,
    string? RawPayload,
    string? Note,
    string? ResolutionNote);
