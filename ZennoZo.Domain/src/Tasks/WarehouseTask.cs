/*
 * Keeps one warehouse task: its expected lines, its log of scan events, the discrepancies found,
 * and its status through counting, review, confirmation and sync. A task is rebuilt from a
 * WarehouseTaskState snapshot, then its stored scans are replayed through Apply to restore line
 * counts and accepted codes. New scans and manual counts go through Judge, which picks a line and
 * splits the quantity into accepted and excess; then Apply, which updates the counts; then may
 * raise automatic discrepancies. Scans made since the last save wait in _newScans until
 * MarkPersisted. Every status change goes through TransitionTo, which asks TaskStateMachine and
 * refuses physical confirmation while a blocking discrepancy remains.
 */
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Scanning;

namespace ZennoZo.Domain.Tasks;

public sealed class WarehouseTask
{
    /// <summary>
    /// Built from the snapshot with each line's accepted excess; ReplaceLines swaps the whole list
    /// while the task is still New or Ready.
    /// </summary>
    private readonly List<TaskLine> _lines;
    private readonly List<Discrepancy> _discrepancies;
    /// <summary>
    /// The full log in the order it was applied, including scans that accepted nothing, because
    /// Apply logs a scan before it checks the accepted quantity.
    /// </summary>
    private readonly List<ScanEvent> _scans = [];
    /// <summary>
    /// Only scans registered since the last MarkPersisted; Restore replays through Apply alone, so
    /// replayed events are not queued to be written again.
    /// </summary>
    private readonly List<ScanEvent> _newScans = [];
    /// <summary>
    /// EventId index that makes RegisterScan and RecordManualCount idempotent; the indexer
    /// assignment in Apply overwrites rather than throws if a replayed log repeats an id.
    /// </summary>
    private readonly Dictionary<Guid, ScanEvent> _scansById = [];
    /// <summary>
    /// Identity keys of scans that accepted a positive quantity, compared ordinally, so keys that
    /// differ only in letter case are distinct; Judge uses it to reject a repeated marking code.
    /// </summary>
    private readonly HashSet<string> _acceptedCodes = new(StringComparer.Ordinal);

    /// <summary>
    /// Copies the snapshot only; line counts and accepted codes come from scans, which Restore
    /// replays afterwards through Apply.
    /// </summary>
    private WarehouseTask(WarehouseTaskState s)
    {
        Id = s.Id;
        SourceId = s.SourceId;
        Number = s.Number;
        Type = s.Type;
        DocumentDate = s.DocumentDate;
        WarehouseLocationId = s.WarehouseLocationId;
        WarehouseName = s.WarehouseName;
        Status = s.Status;
        BlockedFrom = s.BlockedFrom;
        BlockReason = s.BlockReason;
        AssignedDeviceId = s.AssignedDeviceId;
        AssignedWorkerId = s.AssignedWorkerId;
        CreatedAt = s.CreatedAt;
        StartedAt = s.StartedAt;
        ConfirmedAt = s.ConfirmedAt;
        ConfirmedBy = s.ConfirmedBy;
        CompletedAt = s.CompletedAt;
        CancelReason = s.CancelReason;
        SyncError = s.SyncError;
        Version = s.Version;

        // Only the spec and accepted excess are carried over, matching what ToState writes back.
        _lines = s.Lines.Select(l => new TaskLine(l.Spec, l.AcceptedExcess)).ToList();
        _discrepancies = s.Discrepancies.Select(d => d.ToDiscrepancy()).ToList();
    }

    // Identity and properties

    public Guid Id { get; }
    public string SourceId { get; }
    public string? Number { get; }
    public WarehouseTaskType Type { get; }
    public DateTimeOffset? DocumentDate { get; }
    public Guid? WarehouseLocationId { get; }
    public string? WarehouseName { get; }

    public WarehouseTaskStatus Status { get; private set; }
    public WarehouseTaskStatus? BlockedFrom { get; private set; }
    public string? BlockReason { get; private set; }

    public Guid? AssignedDeviceId { get; private set; }
    public string? AssignedWorkerId { get; private set; }

    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? ConfirmedAt { get; private set; }
    public string? ConfirmedBy { get; private set; }
    public DateTimeOffset? CompletedAt { get; private set; }

    public string? CancelReason { get; private set; }
    public string? SyncError { get; private set; }

    /// <summary>Concurrency version logical of the task (optimistic concurrency).</summary>
    public int Version { get; private set; }

    public IReadOnlyList<TaskLine> Lines => _lines;
    public IReadOnlyList<Discrepancy> Discrepancies => _discrepancies;
    public IReadOnlyList<ScanEvent> ScanEvents => _scans;

    /// <summary>Scans that must be added to the log of a persisted task.</summary>
    public IReadOnlyList<ScanEvent> NewScanEvents => _newScans;

    /// <summary>
    /// Decided by each discrepancy's own BlocksConfirmation; FinishScanning and TransitionTo both
    /// rely on it.
    /// </summary>
    public bool HasBlockingDiscrepancies => _discrepancies.Any(d => d.BlocksConfirmation);

    /// <summary>Accepted codes of a line, in the order they were scanned (unloading order of the set).</summary>
    public IReadOnlyList<string> AcceptedCodes(int lineNo) =>
        _scans.Where(s => s.LineNo == lineNo && s.AcceptedQuantity > 0 && s.IdentityKey is not null)
              .Select(s => s.IdentityKey!).ToList();

    // Creation and reconstitution

    /// <summary>Create a new task, still outside the operator's list.</summary>
    public static WarehouseTask Create(
        Guid id,
        string sourceId,
        string? number,
        WarehouseTaskType type,
        DateTimeOffset? documentDate,
        Guid? warehouseLocationId,
        string? warehouseName,
        IReadOnlyList<TaskLineSpec> lines,
        DateTimeOffset createdAt)
    {
        // Fails before any state is built, so an invalid call leaves no task behind.
        if (string.IsNullOrWhiteSpace(sourceId))
            throw new DomainException("task.source_id_required", "Task must reference its source document.");
        ValidateLines(type, lines);

        // Positional state: status New, no block, assignment or timestamps except creation,
        // version 0, and every line starting with zero accepted excess.
        var state = new WarehouseTaskState(
            id, sourceId, number, type, documentDate, warehouseLocationId, warehouseName,
            WarehouseTaskStatus.New, null, null, null, null,
            createdAt, null, null, null, null, null, null,
            Version: 0,
            Lines: lines.Select(l => new TaskLineState(l, 0)).ToList(),
            Discrepancies: []);

        return new WarehouseTask(state);
    }

    /// <summary>Rebuild a task from its snapshot and event log.</summary>
    public static WarehouseTask Restore(WarehouseTaskState state, IEnumerable<ScanEvent> scans)
    {
        var task = new WarehouseTask(state);
        // OrderBy is stable, so scans with equal agent timestamps keep their given order; Apply
        // trusts the stored line and accepted quantity and does not judge the scan again.
        foreach (var scan in scans.OrderBy(s => s.AgentTimestamp))
            task.Apply(scan);
        return task;
    }

    /// <summary>
    /// Scans are not part of the snapshot; they are stored separately from NewScanEvents.
    /// </summary>
    public WarehouseTaskState ToState() => new(
        Id, SourceId, Number, Type, DocumentDate, WarehouseLocationId, WarehouseName,
        Status, BlockedFrom, BlockReason, AssignedDeviceId, AssignedWorkerId,
        CreatedAt, StartedAt, ConfirmedAt, ConfirmedBy, CompletedAt, CancelReason, SyncError, Version,
        _lines.Select(l => new TaskLineState(l.Spec, l.AcceptedExcess)).ToList(),
        _discrepancies.Select(DiscrepancyState.From).ToList());

    /// <summary>Mark the in-memory changes as persisted with the new version.</summary>
    public void MarkPersisted(int newVersion)
    {
        // Call only after both ToState and NewScanEvents are stored; clearing the queue first
        // would drop scans that were never saved.
        Version = newVersion;
        _newScans.Clear();
    }

    // Life cycle

    /// <summary>Replace the lines while the task is still new or ready.</summary>
    public void ReplaceLines(IReadOnlyList<TaskLineSpec> lines)
    {
        // Only New and Ready tasks accept new lines, so no counts exist yet that the swap could
        // orphan; every new line starts with zero accepted excess.
        if (Status is not (WarehouseTaskStatus.New or WarehouseTaskStatus.Ready))
            throw new DomainException("task.lines_locked", $"Lines cannot change once the task is {Status}.");
        ValidateLines(Type, lines);
        _lines.Clear();
        _lines.AddRange(lines.Select(l => new TaskLine(l, 0)));
    }

    public void MarkReady() => TransitionTo(WarehouseTaskStatus.Ready);

    public void Assign(Guid deviceId, string? workerId = null)
    {
        // allowSame lets an already assigned task move to another device without a status change;
        // TaskStateMachine decides which other statuses may lead here.
        TransitionTo(WarehouseTaskStatus.Assigned, allowSame: true);
        AssignedDeviceId = deviceId;
        AssignedWorkerId = workerId;
    }

    public void Unassign()
    {
        // Whether Ready is reachable from the current status is left to TaskStateMachine; both
        // assignment fields are cleared only after the move succeeds.
        TransitionTo(WarehouseTaskStatus.Ready);
        AssignedDeviceId = null;
        AssignedWorkerId = null;
    }

    /// <summary>
    /// Open the task for counting on a device. Forbidden on an assigned task by another device;
    /// optionally records which worker does the counting.
    /// </summary>
    public void Start(Guid deviceId, DateTimeOffset at, string? workerId = null)
    {
        // The ownership check applies only to Assigned; from any other status the state machine
        // alone decides whether counting may start.
        if (Status == WarehouseTaskStatus.Assigned && AssignedDeviceId is { } owner && owner != deviceId)
            throw new DomainException("task.assigned_elsewhere", "Task is assigned to another device.");

        // The starting device takes ownership; ??= keeps an earlier worker and the first start
        // time if Start is reached again.
        TransitionTo(WarehouseTaskStatus.InProgress);
        AssignedDeviceId = deviceId;
        AssignedWorkerId ??= workerId;
        StartedAt ??= at;
    }

    /// <summary>Counting is done: reconcile expectation against the scans and enter review.</summary>
    public WarehouseTaskStatus FinishScanning(string by, DateTimeOffset at)
    {
        // For each line: a shortfall raises a Shortage of the gap, for example expected 10 and
        // processed 7 gives 3; an Inventory count above expectation raises an Excess, for example
        // expected 5 and processed 8 gives 3.
        EnsureStatus(WarehouseTaskStatus.InProgress);

        // Outside an inventory, overflow is not raised here, because RegisterScan and
        // RecordManualCount cap the accepted quantity and raise the excess at scan time.
        foreach (var line in _lines)
        {
            if (line.ProcessedQuantity < line.ExpectedQuantity)
            {
                Raise(DiscrepancyType.Shortage, line.LineNo,
                    line.ExpectedQuantity - line.ProcessedQuantity, null,
                    "Не отсканировано", automatic: true, by, at);
            }
            else if (Type == WarehouseTaskType.Inventory && line.ProcessedQuantity > line.ExpectedQuantity)
            {
                Raise(DiscrepancyType.Excess, line.LineNo,
                    line.ProcessedQuantity - line.ExpectedQuantity, null,
                    "Излишек при инвентаризации", automatic: true, by, at);
            }
        }

        // Checks every discrepancy on the task, including ones raised by scans or reported by the
        // worker earlier, not just the shortages added above.
        if (HasBlockingDiscrepancies)
        {
            TransitionTo(WarehouseTaskStatus.NeedsReview);
        }
        else
        {
            // TransitionTo checks blocking discrepancies again, so this branch cannot confirm a
            // task that still has one.
            TransitionTo(WarehouseTaskStatus.PhysicallyConfirmed);
            ConfirmedAt = at;
            ConfirmedBy = by;
        }

        return Status;
    }

    /// <summary>Resume counting after the first pass flagged discrepancies.</summary>
    public void ReturnToScanning()
    {
        // Only a task under review can go back to counting; the status changes before the
        // automatic findings are removed.
        EnsureStatus(WarehouseTaskStatus.NeedsReview);
        TransitionTo(WarehouseTaskStatus.InProgress);

        // Automatic shortages and excesses detected from the counts are reassessed at the next completion.
        _discrepancies.RemoveAll(d =>
            d.IsOpen && d.IsAutomatic && d.RawPayload is null &&
            (d.Type == DiscrepancyType.Shortage
             || (d.Type == DiscrepancyType.Excess && Type == WarehouseTaskType.Inventory)));
    }

    /// <summary>Confirm the physical result after the review, with discrepancies settled.</summary>
    public void ConfirmAfterReview(string by, DateTimeOffset at)
    {
        // TransitionTo refuses confirmation while a blocking discrepancy is open, so they must be
        // resolved with ResolveDiscrepancy before this call.
        EnsureStatus(WarehouseTaskStatus.NeedsReview);
        TransitionTo(WarehouseTaskStatus.PhysicallyConfirmed);
        ConfirmedAt = at;
        ConfirmedBy = by;
    }

    public void BeginSync()
    {
        // Clears the previous error so a new attempt does not show the last failure.
        TransitionTo(WarehouseTaskStatus.Synchronizing);
        SyncError = null;
    }

    public void MarkSynchronized(DateTimeOffset at)
    {
        // CompletedAt is set only after the state machine allows the move.
        TransitionTo(WarehouseTaskStatus.Completed);
        CompletedAt = at;
    }

    public void MarkSyncFailed(string error)
    {
        TransitionTo(WarehouseTaskStatus.SyncFailed);
        // The error is kept until the next BeginSync clears it.
        SyncError = error;
    }

    public void Block(string reason)
    {
        // Checked before the transition, so a missing reason leaves the status untouched.
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("task.reason_required", "A reason is required to block a task.");

        // Read before TransitionTo overwrites Status; Unblock returns the task to this status.
        var previous = Status;
        TransitionTo(WarehouseTaskStatus.Blocked);
        BlockedFrom = previous;
        BlockReason = reason;
    }

    public void Unblock()
    {
        EnsureStatus(WarehouseTaskStatus.Blocked);
        // BlockedFrom is set whenever Block enters Blocked; returning to PhysicallyConfirmed is
        // checked against blocking discrepancies again by TransitionTo.
        TransitionTo(BlockedFrom!.Value);
        BlockedFrom = null;
        BlockReason = null;
    }

    public void Cancel(string reason)
    {
        // As with Block, the reason is checked before the status changes.
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("task.reason_required", "A reason is required to cancel a task.");
        TransitionTo(WarehouseTaskStatus.Cancelled);
        CancelReason = reason;
    }

    // Scanning

    /// <summary>
    /// Record a scan of a code or an SSCC, and report every discrepancy it causes.
    /// Idempotent on <c>EventId</c>.
    /// </summary>
    public ScanEvent RegisterScan(ScanInput input, DateTimeOffset agentTime)
    {
        // Checked before the status and input checks, so a retried event returns its first result
        // even after the task has moved on.
        if (_scansById.TryGetValue(input.EventId, out var existing))
            return existing;

        EnsureStatus(WarehouseTaskStatus.InProgress);

        if (string.IsNullOrEmpty(input.RawPayload))
            throw new DomainException("scan.empty", "Scan payload is empty.");
        // Only positive quantities are accepted; marking codes are later forced to 1 whatever
        // quantity was sent.
        if (input.Quantity <= 0)
            throw new DomainException("scan.invalid_quantity", "Scanned quantity must be positive.");

        // The raw payload is parsed once; every later decision works from the parsed kind, GTIN,
        // serial and SSCC.
        var code = ScanCodeParser.Parse(input.RawPayload);
        // Judge returns the result, the line chosen (null for invalid, SSCC or unknown product),
        // the quantity to count and the overflow above what the line still needs.
        var (result, line, accepted, excess) = Judge(code, input.Quantity);

        // The logged quantity is 1 for a marking code and the input quantity otherwise; the
        // accepted part comes from Judge.
        var scan = new ScanEvent(
            input.EventId, Id, line?.LineNo, input.DeviceId, input.WorkerId,
            input.RawPayload, code.Kind, code.Gtin, code.Serial, code.Sscc,
            code.Kind == CodeKind.MarkingCode ? 1m : input.Quantity, accepted,
            input.DeviceTimestamp, agentTime, input.LocationId, result);

        // Apply counts the scan on its line before it is queued for saving, so the in-memory
        // counts match the log.
        Apply(scan);
        _newScans.Add(scan);

        var by = $"device:{input.DeviceId}";
        // Results other than the three below, such as Match, Duplicate, InvalidCode or
        // NeedsExternalValidation, raise no discrepancy; the scan is still logged.
        switch (result)
        {
            case ScanResult.UnexpectedProduct:
                // Scans of the same foreign GTIN merge into one open finding, for example three
                // presses of quantity 1 give one WrongProduct of 3.
                AddWrongProduct(code, scan.Quantity, input.RawPayload, by, agentTime);
                break;
            case ScanResult.UnexpectedCode:
                // The raw payload is kept so IsInDiscrepancy treats this code as a duplicate if it
                // is scanned again.
                Raise(DiscrepancyType.WrongCode, line?.LineNo, 1m, input.RawPayload, null, true, by, agentTime);
                break;
            case ScanResult.OverQuantity:
                // A marking code keeps its payload so each unit is its own finding; quantity scans
                // pass null so they can merge into one open excess.
                AddExcess(line!, excess, code.Kind == CodeKind.MarkingCode ? input.RawPayload : null, by, agentTime);
                break;
        }

        return scan;
    }

    /// <summary>
    /// Record a quantity counted by the worker on a non scanned line (loose goods).
    /// Outside an inventory, quantity above the line is blocked and reported as an excess.
    /// </summary>
    public ScanEvent RecordManualCount(
        Guid eventId,
        int lineNo,
        decimal quantity,
        Guid deviceId,
        DateTimeOffset deviceTimestamp,
        DateTimeOffset agentTime,
        string? workerId = null)
    {
        // Same idempotency rule as RegisterScan: a known event id returns the stored scan before
        // any check.
        if (_scansById.TryGetValue(eventId, out var existing))
            return existing;

        EnsureStatus(WarehouseTaskStatus.InProgress);

        // ValidateLines guarantees unique line numbers, so SingleOrDefault finds at most one line.
        var line = _lines.SingleOrDefault(l => l.LineNo == lineNo)
            ?? throw new DomainException("line.not_found", $"Line {lineNo} does not exist.");
        if (line.Mode != ReconciliationMode.Quantity)
            throw new DomainException("line.requires_scanning", "Marked goods must be scanned unit by unit, not counted by hand.");
        if (quantity <= 0)
            throw new DomainException("scan.invalid_quantity", "Counted quantity must be positive.");

        // Outside an inventory the count is capped at what the line still needs, for example
        // remaining 4 and counted 6 gives accepted 4 and excess 2; an inventory accepts the whole
        // count.
        var (accepted, excess) = Type == WarehouseTaskType.Inventory
            ? (Accepted: quantity, Excess: 0m)
            : (Accepted: Math.Min(quantity, line.RemainingQuantity),
               Excess: quantity - Math.Min(quantity, line.RemainingQuantity));

        var result = excess > 0 ? ScanResult.OverQuantity : ScanResult.Match;

        var scan = new ScanEvent(
            eventId, Id, lineNo, deviceId, workerId,
            $"manual:line={lineNo};qty={quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            CodeKind.Manual, line.Gtin, null, null, quantity, accepted,
            deviceTimestamp, agentTime, null, result);

        Apply(scan);
        _newScans.Add(scan);

        // AddExcess merges this overflow into any open automatic excess on the line, so repeated
        // counts grow one finding.
        if (excess > 0)
            AddExcess(line, excess, null, $"device:{deviceId}", agentTime);

        return scan;
    }

    private (ScanResult Result, TaskLine? Line, decimal Accepted, decimal Excess) Judge(ScanCode code, decimal quantity)
    {
        // An unreadable code is logged with no line and nothing accepted.
        if (code.Kind == CodeKind.Invalid)
            return (ScanResult.InvalidCode, null, 0, 0);

        // An SSCC is never counted here; it is left for external validation only when some line
        // reconciles by aggregate.
        if (code.Kind == CodeKind.Sscc)
        {
            var hasAggregateLines = _lines.Any(l => l.Mode == ReconciliationMode.Aggregate);
            return hasAggregateLines
                ? (ScanResult.NeedsExternalValidation, null, 0, 0)
                : (ScanResult.InvalidCode, null, 0, 0);
        }

        // Candidate lines are all lines with the scanned GTIN, in line order.
        var matches = _lines.Where(l => l.Gtin == code.Gtin).ToList();

        // A marking code already accepted, or already named in any discrepancy, is a Duplicate;
        // the first matching line is returned only for the log.
        if (code.Kind == CodeKind.MarkingCode)
        {
            if (_acceptedCodes.Contains(code.IdentityKey!) || IsInDiscrepancy(code.IdentityKey!))
                return (ScanResult.Duplicate, matches.FirstOrDefault(), 0, 0);
        }

        if (matches.Count == 0)
            return (ScanResult.UnexpectedProduct, null, 0, 0);

        // Scans fill the first matching line that still has room. When every match is full, the
        // first match takes the scan, so the overflow is judged against that line. A marking code
        // goes first to a marked line with room that expects it.
        var line = (code.Kind == CodeKind.MarkingCode
                       ? matches.FirstOrDefault(l => l.Mode != ReconciliationMode.Quantity
                           && l.RemainingQuantity > 0 && l.ExpectsCode(code.IdentityKey!))
                       : null)
                   ?? matches.FirstOrDefault(l => l.RemainingQuantity > 0) ?? matches[0];

        if (line.Mode != ReconciliationMode.Quantity && code.Kind != CodeKind.MarkingCode)
        {
            // A GTIN alone does not identify a unit on a marked line: the code itself is required.
            return (ScanResult.InvalidCode, line, 0, 0);
        }

        // On a marked line a code it does not expect is UnexpectedCode; a marking code always
        // counts as one unit.
        if (code.Kind == CodeKind.MarkingCode)
        {
            if (line.Mode != ReconciliationMode.Quantity && !line.ExpectsCode(code.IdentityKey!))
                return (ScanResult.UnexpectedCode, line, 0, 0);
            quantity = 1;
        }

        // An inventory accepts every unit with no cap; any surplus is judged by FinishScanning.
        if (Type == WarehouseTaskType.Inventory)
            return (ScanResult.Match, line, quantity, 0);

        // For example remaining 2 and quantity 5 gives accepted 2 and excess 3, an OverQuantity; a
        // full line accepts 0 and the whole quantity is excess.
        var accepted = Math.Min(quantity, line.RemainingQuantity);
        var excess = quantity - accepted;
        return excess > 0
            ? (ScanResult.OverQuantity, line, accepted, excess)
            : (ScanResult.Match, line, accepted, 0);
    }

    /// <summary>
    /// Parses the payload of every discrepancy, open or resolved, on each call, so a code stays
    /// reported even after its finding is settled.
    /// </summary>
    private bool IsInDiscrepancy(string identityKey) =>
        _discrepancies.Any(d => d.RawPayload is not null
                                && ScanCodeParser.Parse(d.RawPayload).IdentityKey == identityKey);

    /// <summary>
    /// Shared by RegisterScan, RecordManualCount and Restore; only scans with a positive accepted
    /// quantity touch a line, and Single throws if that line is missing.
    /// </summary>
    private void Apply(ScanEvent scan)
    {
        _scans.Add(scan);
        _scansById[scan.EventId] = scan;
        if (scan.AcceptedQuantity <= 0) return;

        var line = _lines.Single(l => l.LineNo == scan.LineNo);
        line.Count(scan.AcceptedQuantity);
        if (scan.IdentityKey is not null)
            _acceptedCodes.Add(scan.IdentityKey);
    }

    /// <summary>
    /// Findings that carry a payload never merge; only open automatic excesses without a payload on
    /// the same line can grow.
    /// </summary>
    private void AddExcess(TaskLine line, decimal quantity, string? rawPayload, string by, DateTimeOffset at)
    {
        // A worker who keeps pressing the trigger on loose goods should produce one finding, not one per press.
        var existing = rawPayload is null
            ? _discrepancies.FirstOrDefault(d => d.IsOpen && d.IsAutomatic
                && d.Type == DiscrepancyType.Excess && d.LineNo == line.LineNo && d.RawPayload is null)
            : null;

        if (existing is not null)
            existing.AddQuantity(quantity);
        else
            Raise(DiscrepancyType.Excess, line.LineNo, quantity, rawPayload, null, true, by, at);
    }

    /// <summary>
    /// A code with no GTIN is never grouped either; a grouped finding grows by the new quantity.
    /// </summary>
    private void AddWrongProduct(ScanCode code, decimal quantity, string rawPayload, string by, DateTimeOffset at)
    {
        // A marked code from another product has a distinct identity each time, so it cannot be grouped.
        var existing = code.Kind == CodeKind.MarkingCode || code.Gtin is null
            ? null
            : _discrepancies.FirstOrDefault(d => d.IsOpen && d.IsAutomatic
                && d.Type == DiscrepancyType.WrongProduct && d.RawPayload is not null
                && ScanCodeParser.Parse(d.RawPayload) is { } c
                && c.Kind != CodeKind.MarkingCode && c.Gtin == code.Gtin);

        if (existing is not null)
            existing.AddQuantity(quantity);
        else
            Raise(DiscrepancyType.WrongProduct, null, quantity, rawPayload, null, true, by, at);
    }

    // Discrepancies

    /// <summary>Report a discrepancy found by the worker — the ways out other than a full scan.</summary>
    public Discrepancy ReportDiscrepancy(DiscrepancyType type, int? lineNo, decimal quantity, string? note, string by, DateTimeOffset at, string? rawPayload = null)
    {
        // Reporting is also allowed during review, so the worker can add findings before
        // ConfirmAfterReview.
        if (Status is not (WarehouseTaskStatus.InProgress or WarehouseTaskStatus.NeedsReview))
            throw new DomainException("task.not_in_progress", $"Discrepancies can only be reported while working (task is {Status}).");
        // The line number is checked against the current lines, so a report cannot name a line the
        // task does not have.
        if (lineNo.HasValue && _lines.All(l => l.LineNo != lineNo))
            throw new DomainException("line.not_found", $"Line {lineNo} does not exist.");
        if (quantity <= 0)
            throw new DomainException("discrepancy.invalid_quantity", "Quantity must be positive.");

        // Line numbers are unique, so Single finds exactly one line here.
        var line = lineNo is { } n ? _lines.Single(l => l.LineNo == n) : null;

        // On marked lines, damage and rejection must name one accepted unit by its code.
        // No unit may be reported twice.
        if (line is not null && line.Mode != ReconciliationMode.Quantity
            && type is DiscrepancyType.Damaged or DiscrepancyType.Rejected)
        {
            // A marked unit is reported by its own code, never by a lump count: the document needs to
            // know which units are short and which are damaged.
            var identity = rawPayload is null ? null : ScanCodeParser.Parse(rawPayload).IdentityKey;
            // On a marked line, damage or rejection needs a payload whose parsed identity key is
            // present.
            if (identity is null)
                throw new DomainException("discrepancy.code_required", "Scan the code of the marked unit concerned.");
            if (quantity != 1)
                throw new DomainException("discrepancy.one_unit_per_code", "A marked unit is reported one code at a time.");
            // The code must be one accepted on this very line; a unit reported twice fails the
            // next check, since its payload is already on a discrepancy.
            if (!AcceptedCodes(line.LineNo).Contains(identity))
                throw new DomainException("discrepancy.code_not_accepted", "This code was not accepted on this line.");
            if (IsInDiscrepancy(identity))
                throw new DomainException("discrepancy.code_already_reported", "This unit has already been reported.");
        }

        // Worker reports are always non-automatic, so ReturnToScanning never removes them.
        return Raise(type, lineNo, quantity, rawPayload, note, automatic: false, by, at);
    }

    /// <summary>Settle a discrepancy during review; an excess may add its quantity to the expected one.</summary>
    public void ResolveDiscrepancy(Guid discrepancyId, DiscrepancyResolution resolution, string by, DateTimeOffset at, string? note = null)
    {
        // Settling is allowed in any status before physical confirmation except Blocked.
        if (!TaskStateMachine.IsBeforePhysicalConfirmation(Status) || Status == WarehouseTaskStatus.Blocked)
            throw new DomainException("task.not_reviewable", $"Discrepancies cannot be resolved while the task is {Status}.");

        var discrepancy = _discrepancies.SingleOrDefault(x => x.Id == discrepancyId)
            ?? throw new DomainException("discrepancy.not_found", "Discrepancy not found.");

        // Discrepancy.Resolve records the resolution, who settled it, when, and the note.
        discrepancy.Resolve(resolution, by, at, note);

        // An accepted excess on a named line raises that line's accepted excess by its quantity;
        // an inventory excess is skipped because its units were already counted in full.
        if (discrepancy is { Type: DiscrepancyType.Excess, Resolution: DiscrepancyResolution.Accepted,
                    LineNo: { } lineNo }
            && Type != WarehouseTaskType.Inventory)
        {
            _lines.Single(l => l.LineNo == lineNo).AcceptExcess(discrepancy.Quantity);
        }
    }

    private Discrepancy Raise(DiscrepancyType type, int? lineNo, decimal quantity, string? raw, string? note, bool automatic, string by, DateTimeOffset at)
    {
        // Every finding gets a fresh id, which ResolveDiscrepancy uses to find it.
        var discrepancy = new Discrepancy(Guid.NewGuid(), type, lineNo, quantity, raw, note, automatic, at, by);
        _discrepancies.Add(discrepancy);
        return discrepancy;
    }

    // Guardas

    private void TransitionTo(WarehouseTaskStatus target, bool allowSame = false)
    {
        // Only Assign passes allowSame, so any other call for the current status still goes to the
        // state machine.
        if (allowSame && Status == target) return;
        if (!TaskStateMachine.CanTransition(Status, target))
            throw new DomainException("task.illegal_transition", $"Task cannot move from {Status} to {target}.");
        // The one check that guards every path into PhysicallyConfirmed, including FinishScanning,
        // ConfirmAfterReview and Unblock.
        if (target == WarehouseTaskStatus.PhysicallyConfirmed && HasBlockingDiscrepancies)
            throw new DomainException("task.open_discrepancies", "Task cannot be physically confirmed while mandatory discrepancies are unresolved.");

        Status = target;
    }

    private void EnsureStatus(WarehouseTaskStatus expected)
    {
        // InProgress gets its own error code, the same code ReportDiscrepancy uses when the task
        // is not being worked on.
        if (Status != expected)
            throw new DomainException(expected == WarehouseTaskStatus.InProgress ? "task.not_in_progress" : "task.wrong_status",
                $"Task must be {expected} (is {Status}).");
    }

    private static void ValidateLines(WarehouseTaskType type, IReadOnlyList<TaskLineSpec> lines)
    {
        // The same rules run for Create and ReplaceLines.
        if (lines.Count == 0)
            throw new DomainException("task.no_lines", "A task needs at least one line.");
        // For example line numbers 1, 2, 2 give 2 distinct values against 3 lines and are
        // rejected.
        if (lines.Select(l => l.LineNo).Distinct().Count() != lines.Count)
            throw new DomainException("task.duplicate_line_numbers", "Line numbers must be unique.");
        // Inventory lines may expect zero, since counting may find stock the document did not
        // list.
        if (type != WarehouseTaskType.Inventory && lines.Any(l => l.ExpectedQuantity <= 0))
            throw new DomainException("line.quantity_required", "Expected quantity must be positive.");
        // Building a TaskLine runs its own checks and throws on a bad spec; the object is then
        // discarded.
        foreach (var line in lines) new TaskLine(line, 0); // reuse of line validations
    }
}
