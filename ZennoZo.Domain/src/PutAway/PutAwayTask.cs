namespace ZennoZo.Domain.PutAway;

using System.Security.Cryptography;
using System.Text;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Inventory;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.Tasks;

/// <summary>
/// Warehouse's half of an inbound receipt: take what the office received and put it on the shelf. The
/// goods are already on the books — <see cref="Movement"/> rows of type <c>Receipt</c> into the receiving
/// area, built by <see cref="ReceiptMovements"/> — so this task never adds stock, it only records where
/// it ended up.
/// </summary>
public sealed class PutAwayTask
{
    private readonly List<PutAwayLine> _lines;

    private PutAwayTask(PutAwayTaskState s)
    {
        Id = s.Id;
        ReceivingTaskId = s.ReceivingTaskId;
        ReceivingTaskNumber = s.ReceivingTaskNumber;
        WarehouseLocationId = s.WarehouseLocationId;
        ReceivingLocationId = s.ReceivingLocationId;
        Status = s.Status;
        CreatedAt = s.CreatedAt;
        CompletedAt = s.CompletedAt;
        Version = s.Version;
        // Lines are rebuilt from state with their placements, so a restored task continues where
        // it stopped.
        _lines = s.Lines.Select(l => new PutAwayLine(l.Spec, l.Placements)).ToList();
    }

    public Guid Id { get; }
    public Guid ReceivingTaskId { get; }
    public string ReceivingTaskNumber { get; }

    public Guid WarehouseLocationId { get; }

    public Guid ReceivingLocationId { get; }
    public PutAwayStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? CompletedAt { get; private set; }
    public int Version { get; private set; }
    public IReadOnlyList<PutAwayLine> Lines => _lines;

    public static PutAwayTask Create(Guid id, WarehouseTask receivingTask, Guid warehouseLocationId,
        Guid receivingLocationId, IReadOnlyList<PutAwayLineSpec> lines, DateTimeOffset at)
    {
        // Putaway follows a receipt that is finished or handed over to sync; there is stock to place then.
        if (receivingTask.Status is not (WarehouseTaskStatus.PhysicallyConfirmed or
                WarehouseTaskStatus.Synchronizing or WarehouseTaskStatus.Completed or WarehouseTaskStatus.SyncFailed))
            throw new DomainException("putaway.not_accepted",
                "Goods can only be put away after the receipt is physically confirmed.");
        // A task with no lines could never complete, since completion needs every line done.
        if (lines.Count == 0)
            throw new DomainException("putaway.nothing_to_place", "Nothing was accepted, so there is nothing to put away.");
        // Line numbers are the key for Place and Resuggest, which look a line up with
        // SingleOrDefault.
        if (lines.Select(l => l.LineNo).Distinct().Count() != lines.Count)
            throw new DomainException("putaway.duplicate_line_numbers", "Put-away line numbers must be unique.");

        return new PutAwayTask(new PutAwayTaskState(id, receivingTask.Id, receivingTask.Number,
            warehouseLocationId, receivingLocationId, PutAwayStatus.Required, at, null, 0,
            lines.Select(l => new PutAwayLineState(l, Array.Empty<PutAwayPlacement>())).ToList()));
    }

    public static PutAwayTask Restore(PutAwayTaskState state) => new(state);

    /// <summary>
    /// Placements are copied into new lists so the state does not share the live lists.
    /// </summary>
    public PutAwayTaskState ToState() => new(Id, ReceivingTaskId, ReceivingTaskNumber, WarehouseLocationId,
        ReceivingLocationId, Status, CreatedAt, CompletedAt, Version,
        _lines.Select(l => new PutAwayLineState(l.Spec, l.Placements.ToList())).ToList());

    /// <summary>
    /// Called after saving; the version is taken from the store, not computed here.
    /// </summary>
    public void MarkPersisted(int version) => Version = version;

    /// <summary>
    /// The goods that are sitting in the warehouse, as the books see them: one <see cref="MovementType.Receipt"/>
    /// per line into the receiving area at the line's stock state. Built, not saved: the caller decides
    /// whether to write them.
    /// </summary>
    public IReadOnlyList<Movement> ReceiptMovements(string actor, DateTimeOffset at) => _lines.Select(l => new Movement(
        // Derived from the task so the same receipt never produces the same goods twice.
        DeterministicId(Id, $"receipt:{l.LineNo}"),
        MovementType.Receipt,
        l.ProductId,
        l.Quantity,
        null,
        null,
        ReceivingLocationId,
        l.State,
        at,
        actor,
        null,
        null,
        null,
        null,
        ReceivingTaskId,
        Id,
        null,
        null,
        null,
        null,
        l.Spec.MarkedCodes,
        null,
        null,
        null)).ToList();

    /// <summary>
    /// True when <paramref name="movementId"/> already placed part of this task, so a replayed placement
    /// is recognised and not applied twice.
    /// </summary>
    public bool HasPlacement(Guid movementId) =>
        _lines.Any(l => l.Placements.Any(p => p.MovementId == movementId));

    public Movement? Place(Guid movementId, int lineNo, Location target, LocationPurpose targetPurpose,
        bool targetActive, decimal quantity, Guid deviceId, string actor, DateTimeOffset at,
        IReadOnlyList<string>? codes = null)
    {
        // A replayed placement returns null before any other check, so a retry succeeds quietly
        // even after the task completed or the line ran out.
        if (HasPlacement(movementId)) return null;
        if (Status == PutAwayStatus.Completed)
            throw new DomainException("putaway.completed", "Everything has already been put away.");

        // Looked up before quantity checks because the remaining quantity belongs to the line.
        var line = _lines.SingleOrDefault(l => l.LineNo == lineNo)
            ?? throw new DomainException("line.not_found", $"Put-away line {lineNo} does not exist.");
        if (quantity <= 0)
            throw new DomainException("putaway.invalid_quantity", "Quantity must be positive.");
        // Together with the positive check this keeps the placed total within the line's quantity.
        if (quantity > line.RemainingQuantity)
            throw new DomainException("putaway.exceeds_remaining", $"Only {line.RemainingQuantity} left to place on this line.");

        // Checked before codes are resolved, so a bad target is reported without touching the
        // scan.
        if (!targetActive) throw new DomainException("location.inactive", $"Location {target.Code} is inactive.");
        // Both the purpose and the id are checked, so the task's own receiving area is refused
        // even if its purpose says otherwise.
        if (targetPurpose == LocationPurpose.Receiving || target.Id == ReceivingLocationId)
            throw new DomainException("putaway.target_is_receiving",
                "Choose a storage location, not the receiving area.");

        var resolved = ResolveCodes(line, quantity, codes);
        // Accepted goods leave Receiving as available stock; every other state keeps the state it
        // was received in.
        var targetState = line.State == StockState.Receiving ? StockState.Available : line.State;

        var movement = new Movement(movementId, MovementType.PutAway, line.ProductId, quantity,
            ReceivingLocationId, line.State, target.Id, targetState, at, actor, null, null, null, null,
            ReceivingTaskId, Id, null, line.SuggestedLocationId, deviceId, null, resolved, null, null, null);

        // The placement is recorded only after every check has passed, so a rejected call leaves
        // the line unchanged.
        line.Record(new PutAwayPlacement(movementId, target.Id, quantity, line.SuggestedLocationId, deviceId, at,
            resolved));
        // Status is recomputed from all lines after each placement; the last line to finish moves
        // the task to Completed and stamps CompletedAt with the placement time.
        Status = _lines.All(l => l.IsDone) ? PutAwayStatus.Completed : PutAwayStatus.InProgress;
        if (Status == PutAwayStatus.Completed) CompletedAt = at;
        return movement;
    }

    /// <summary>
    /// Which units this placement moves, as the task already knows them. Tracked lines account for their
    /// own codes so a second shelf cannot pick up goods from the first; unmarked lines have nothing to
    /// account for and reject a stray scan rather than quietly ignoring it.
    /// </summary>
    private static IReadOnlyList<string>? ResolveCodes(PutAwayLine line, decimal quantity, IReadOnlyList<string>? codes)
    {
        if (!line.IsTracked)
        {
            if (codes is { Count: > 0 })
                throw new DomainException("putaway.line_not_marked", "This line is not tracked by marking codes.");
            return null;
        }
        var remaining = line.RemainingCodes;
        // With no scan the quantity must equal every code still waiting; for example 3 codes left
        // and quantity 3 places all three, while quantity 2 is refused.
        if (codes is null || codes.Count == 0)
        {
            // Nothing scanned means "place all of it".
            if (quantity != remaining.Count)
                throw new DomainException("putaway.codes_required",
                    "Placing part of a marked line: scan the codes of the units placed here.");
            return remaining;
        }
        // One code per unit, so a quantity like 2.5 can never match a code count and is refused on
        // a tracked line.
        if (codes.Count != quantity)
            throw new DomainException("putaway.code_count_mismatch", $"{codes.Count} codes scanned for {quantity} units.");
        // Codes compare ordinally, so codes differing only in letter case count as different
        // units.
        if (codes.Distinct(StringComparer.Ordinal).Count() != codes.Count)
            throw new DomainException("putaway.code_duplicate", "The same code was scanned twice.");
        // A code already placed, or never part of this line, is rejected here.
        var wrong = codes.Except(remaining, StringComparer.Ordinal).FirstOrDefault();
        if (wrong is not null)
            throw new DomainException("putaway.code_not_on_line", $"Code {wrong} is not waiting to be placed on this line.");
        return codes;
    }

    /// <summary>
    /// Replace the suggested location of a line, or clear it with <c>null</c>.
    /// </summary>
    public void Resuggest(int lineNo, Guid? locationId)
    {
        var line = _lines.SingleOrDefault(l => l.LineNo == lineNo)
            ?? throw new DomainException("line.not_found", $"Put-away line {lineNo} does not exist.");
        line.Resuggest(locationId);
    }

    private static Guid DeterministicId(Guid scope, string name)
    {
        // The id depends only on the task id and the name, so rebuilding receipt movements for the
        // same task and line always yields the same ids, letting a repeated write be recognised
        // rather than double the stock.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{scope:N}:{name}"));
        // Only the first 16 of the 32 hash bytes are used, the size of a Guid.
        return new Guid(bytes.AsSpan(0, 16));
    }
}
