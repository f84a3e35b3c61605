/*
 * Receives a Mercury operation's outcome together with its execution record and meta.
 */
using ZennoZo.Domain.Sync;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Application.Mercury;

public interface IMercuryResultSink
{
    Task ApplyAsync(OperationExecution operation, MercuryOperationMeta meta, MercuryApplicationOutcome outcome,
        CancellationToken ct);
}
