using ZennoZo.Application.External;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Mercury;

/// <summary>Integration of Mercury (ВСД).</summary>
public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    /// <summary>Свободные записи складского журнала по товарам; доля уже выбранного для исключаемой точки возвращается в остаток.</summary>
    public async Task<IReadOnlyList<MercuryAllocationCandidate>> CandidatesAsync(
        IReadOnlySet<Guid> productIds,
        string enterpriseGuid,
        Guid? excludeSubject,
        string? excludeConsignment,
        CancellationToken ct = default)
    {
        // An empty product set returns no candidates without querying.
        if (productIds.Count == 0) return [];
        var lots = (await _repository.ListLotsAsync(null, ct))
            .Where(l => productIds.Contains(l.ProductId))
            .ToDictionary(l => l.Id);

        var allocations = new List<MercuryAllocation>();
        // Caches the abandoned verdict per operation, so many allocations sharing one operation
        // cost one log lookup.
        var abandoned = new Dictionary<Guid, bool>();
        foreach (var allocation in await _repository.ListAllocationsAsync(null, null, ct))
        {
            // The excluded stop's own choices are not held against the stock it chooses from again.
            if (allocation.SubjectId == excludeSubject && allocation.Consignment == excludeConsignment) continue;
            if (allocation.OperationId is { } operationId)
            {
                if (!abandoned.TryGetValue(operationId, out var cached))
                {
                    var op = await _operations.FindAsync(operationId, ct);
                    // An allocation stops holding stock when its operation's Mercury step Failed
                    // or was Skipped, or (below) once its entry has a newer version. If the
                    // operation log entry is missing, the allocation still counts as held.
                    cached = op is not null && op.Step(ExternalSystem.Mercury).Status is ExternalStepStatus.Failed or ExternalStepStatus.Skipped;
                    abandoned[operationId] = cached;
                }
                if (cached) continue;
            }
            allocations.Add(allocation);
        }

        var candidates = new List<MercuryAllocationCandidate>();
        foreach (var link in await _repository.ListLinksAsync(ct))
        {
            // A link counts only if its lot is for a requested product and its entry still has
            // stock at this enterprise. Enterprise GUIDs are compared case-insensitively.
            if (lots.TryGetValue(link.LotId, out var lot)
                && await _repository.CurrentStockEntryAsync(link.StockEntryGuid, ct) is { } entry
                && entry.HasStock
                && string.Equals(entry.EnterpriseGuid, enterpriseGuid, StringComparison.OrdinalIgnoreCase))
            {
                // Sums the held quantities of every allocation on this stock entry, across all
                // lots, taken from its current version: the write-off (and annulment) of an
                // allocation from an earlier version is already in the current one.
                var held = allocations.Where(a => a.MercuryStockEntryGuid == link.StockEntryGuid
                    && a.MercuryStockEntryUuid == entry.StockEntryUuid).Sum(a => a.AllocatedQuantity);
                // Remaining quantity is clamped at zero. For example, 10 in stock with 12 held
                // gives 0, not -2.
                candidates.Add(new MercuryAllocationCandidate(lot, entry, Math.Max(0m, entry.Quantity - held)));
            }
        }
        return candidates;
    }

    public async Task<MercuryIncomingDocument> ConfirmIncomingAsync(
        Guid documentId,
        Guid taskId,
        int lineNo,
        string? reason,
        string actor,
        CancellationToken ct = default)
    {
        var document = await _repository.FindIncomingAsync(documentId, ct)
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

        var task = await _tasks.FindByIdAsync(taskId, ct)
            ?? throw new DomainException("mercury.task_not_found", "Приёмка не найдена.");
        var line = task.Lines.FirstOrDefault(l => l.LineNo == lineNo)
            ?? throw new DomainException("mercury.line_not_found", "Нет такой строки приёмки.");

        var confirmed = document with
        {
            TaskId = task.Id,
            LineNo = line.LineNo,
            MatchState = IncomingVsdMatchState.ConfirmedByPerson,
            MatchedBy = actor,
            Problems = [.. document.ProblemList, $"Подтверждено человеком: {reason.Trim()}"],
            AcceptedVolume = document.Document.Volume,
            UpdatedAt = _clock.UtcNow
        };
        await _repository.UpdateIncomingAsync(confirmed, ct);
        await AuditAsync("mercury.incoming.confirmed", new { document.Document.Uuid, task.Number, lineNo, actor, reason });
        return confirmed;
    }
}
