using ZennoZo.Domain.Common;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Domain.Tasks;

/// <summary>
/// A line of a <see cref="WarehouseTask"/>: its spec, what the scans have counted against
/// it, and any excess accepted as part of the order during review.
/// </summary>
public sealed class TaskLine
{
    internal TaskLine(TaskLineSpec spec, decimal acceptedExcess)
    {
        if (spec.LineNo <= 0)
            throw new DomainException("line.invalid_number", "Line numbers start at 1.");
        if (spec.ExpectedQuantity < 0 || acceptedExcess < 0)
            throw new DomainException("line.invalid_quantity", "Line quantities cannot be negative.");
        Spec = spec;
        AcceptedExcess = acceptedExcess;
    }

    public TaskLineSpec Spec { get; }
    public int LineNo => Spec.LineNo;
    public Guid ProductId => Spec.ProductId;
    public string ProductName => Spec.ProductName;
    public string? Gtin => Spec.Gtin;
    public string? Unit => Spec.Unit;
    public ReconciliationMode Mode => Spec.Mode;

    public decimal ExpectedQuantity => Spec.ExpectedQuantity;
    /// <summary>Sum of the accepted scans and counts.</summary>
    public decimal ProcessedQuantity { get; private set; }
    /// <summary>Excess accepted as part of the order during review.</summary>
    public decimal AcceptedExcess { get; private set; }
    public decimal RemainingQuantity => Math.Max(0m, ExpectedQuantity - ProcessedQuantity);
    /// <summary>What actually arrived and was accepted: processed plus accepted excess.</summary>
    public decimal ActualQuantity => ProcessedQuantity + AcceptedExcess;

    /// <summary>A line without an expected code list takes any code of its product.</summary>
    public bool ExpectsCode(string identityKey) =>
        Spec.ExpectedCodes is null || Spec.ExpectedCodes.Contains(identityKey);

    internal void Count(decimal quantity) => ProcessedQuantity += quantity;

    internal void AcceptExcess(decimal quantity) => AcceptedExcess += quantity;
}
