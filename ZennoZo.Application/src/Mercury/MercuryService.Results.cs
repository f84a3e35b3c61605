using System.Text.Json;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

/// <summary>Оркестрация "Меркурия".</summary>
public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    /// <summary>Состояние действия о "Меркурии" для зон: последний снимок по нему, есть ли в отгрузке
    /// строка с кодом "Меркурия" и — если действие аннулировано — снимок аннулирования.</summary>
    public sealed record ReadyState(MercuryShipmentSnapshot? Snapshot, bool HasMercuryLines,
        MercuryShipmentSnapshot? Annulled = null);

    /// <summary>Состояние остановки — для диспетчеризации зон.</summary>
    public sealed record StopState(int Stop, string Consignment, string? Subject, string? Destination,
        ExternalActionState State, string? Note, IReadOnlyList<MercuryOutgoingDocument> Documents,
        Guid? OperationId, bool Annulled);

    /// <summary>Исход операции о "Меркурии".</summary>
    public sealed record DispositionResult(MercuryDisposition Disposition, string? PlanSummary,
        Guid? OperationId, IReadOnlyList<MercuryAllocation> Allocations, string? Note);

    private async Task AuditAsync(string action, object details)
    {
        // Any exception from serializing or writing is swallowed, so a failed audit record never
        // reaches or aborts the operation that called it.
        try
        {
            // CancellationToken.None keeps the write from being cancelled along with the caller;
            // details are serialized with MercuryOperation.Json.
            await _audit.WriteAsync(new AuditEvent(_clock.UtcNow, AuditActor, action, null,
                JsonSerializer.Serialize(details, MercuryOperation.Json)), CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }
}
