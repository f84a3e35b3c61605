using ZennoZo.Application.Common;
using ZennoZo.Application.External;
using ZennoZo.Application.Items;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Mercury;

/// <summary>Integration of Mercury (ВСД).</summary>
public sealed partial class MercuryService(
    IMercuryRepository repository,
    ITransaction transaction,
    IClock clock,
    IAppLogger logger,
    Licensing.ILicenseService licenses,
    IExternalResultReader external,
    IOperationLogRepository operationLog,
    IImmediateOperationRunner immediateOperationRunner)
    : IExternalOperationSource, IMercuryResultSink
{
    private readonly IOperationLogRepository _operationLog = operationLog;

    private async Task<IReadOnlyList<MercuryAllocationCandidate>> CandidatesAsync(
        IReadOnlySet<Guid> productIds,
        Guid? excludeSubject,
        string? excludeConsignment,
        string enterpriseGuid,
        CancellationToken ct)
    {
        var lots = (await repository.ListLotsAsync(null, ct))
            .Where(l => productIds.Contains(l.ProductId))
            .ToDictionary(l => l.Id);

        var allocations = new List<MercuryAllocation>();
        // Caches the abandoned verdict per operation, so many allocations sharing one operation
        // cost one log lookup.
        var abandoned = new Dictionary<Guid, bool>();
        foreach (var allocation in await repository.ListAllocationsAsync(null, null, ct))
        {
            if (allocation.OperationId is { } operationId)
            {
                if (!abandoned.TryGetValue(operationId, out var cached))
                {
                    var op = await _operationLog.FindAsync(operationId, ct);
                    // An allocation stops holding stock only when its operation's Mercury step
                    // Failed or was Skipped. If the operation log entry is missing, the allocation
                    // still counts as held.
                    cached = op is not null && op.Step(ExternalSystem.Mercury).Status is ExternalStepStatus.Failed or ExternalStepStatus.Skipped;
                    abandoned[operationId] = cached;
                }
                if (cached) continue;
            }
            allocations.Add(allocation);
        }

        var candidates = new List<MercuryAllocationCandidate>();
        foreach (var link in await repository.ListLinksAsync(ct))
        {
            // A link counts only if its lot is for a requested product and its entry still has
            // stock at this enterprise. Enterprise GUIDs are compared case-insensitively.
            if (lots.TryGetValue(link.LotId, out var lot)
                && await repository.CurrentStockEntryAsync(link.StockEntryGuid, ct) is { } entry
                && entry.HasStock
                && string.Equals(entry.EnterpriseGuid, enterpriseGuid, StringComparison.OrdinalIgnoreCase))
            {
                // Sums the held quantities of every allocation on this stock entry, across all
                // lots.
                var held = allocations.Where(a => a.StockEntryGuid == link.StockEntryGuid).Sum(a => a.AllocatedQuantity);
                // Remaining quantity is clamped at zero. For example, 10 in stock with 12 held
                // gives 0, not -2.
                candidates.Add(new MercuryAllocationCandidate(lot, entry, Math.Max(0m, entry.Quantity - held)));
            }
        }
        return candidates;
    }

    public async Task<MercuryIncomingDocument> ConfirmIncomingAsync(
        Guid documentId,
        int lineNo,
        string reason,
        Guid taskId,
        string actor,
        CancellationToken ct)
    {
        var document = await repository.FindIncomingAsync(documentId, ct)
            ?? throw new DomainException("mercury.vsd_not_found", "эВСД не найден.");
        // Once an operation is attached, the match is locked, so it cannot change while the
        // certificate is being processed.
        if (document.OperationId is not null)
        {
            throw new DomainException("mercury.vsd_in_progress", "эВСД уже гасится — изменить сопоставление нельзя.");
        }
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new DomainException("mercury.reason_required", "Укажите причину решения.");
        }

        var task = await repository.FindTaskAsync(taskId, ct)
            ?? throw new DomainException("mercury.task_not_found", "Приёмка не найдена.");
        var line = task.Lines.FirstOrDefault(l => l.LineNo == lineNo)
            ?? throw new DomainException("mercury.line_not_found", "Нет такой строки приёмки.");

        var confirmed = document with
        {
            TaskId = task.Id,
            LineNo = line.LineNo,
            MatchState = IncomingVsdMatchState.Manual,
            MatchedBy = actor,
            Problems = [.. document.ProblemList, $"Подтверждено человеком: {reason.Trim()}"],
            AcceptedVolume = document.Document.Volume,
            UpdatedAt = clock.UtcNow
        };
        await repository.UpdateIncomingAsync(confirmed, ct);
        await AuditAsync("mercury.incoming.confirmed", (document.Document.Uuid, task.Number, lineNo, actor, reason), ct);
        return confirmed;
    }
}
