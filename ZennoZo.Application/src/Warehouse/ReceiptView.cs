using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Receiving;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Warehouse;

/// <summary>
/// Combines a warehouse task with its optional put-away subtask for the Bevételezés screen.
/// Stage exposes the unified flow position from <see cref="ReceivingStages"/> so the rail
/// can render PO-scan → Store-IN → Printing → Shelving without a special-case translator.
/// </summary>
public sealed record ReceiptView(WarehouseTask Task, PutAwayTask? PutAway)
{
    /// <summary>
    /// Recomputed on every read and has no backing field, so record equality and with-copies ignore
    /// it.
    /// </summary>
    public ReceivingStage? Stage => ReceivingStages.For(Task, PutAway);
}
