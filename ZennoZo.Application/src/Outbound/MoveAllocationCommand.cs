/*
 * Value-equal record whose parameters after MoveId default to a zero Quantity or null.
 */
namespace ZennoZo.Application.Outbound;
public sealed record MoveAllocationCommand(Guid MoveId, decimal Quantity = 0, IReadOnlyList<string>? Codes = null, Guid? ToShipmentId = null, int? ToLineNo = null, Guid? ToPlacementId = null);
