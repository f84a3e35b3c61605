using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Receiving;
using ZennoZo.Domain.Sync;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Sync;

/// <summary>
/// The write-back of a finished task into 1С. A received task plans an
/// acceptance, a finished put-away plans a placement that waits for it; due
/// steps are sent, failed ones again after a growing delay, and the status of
/// the receiving follows its records.
/// </summary>
public sealed class WriteBackService
{
    private readonly IOperationRepository _operations;
    private readonly ITaskRepository _tasks;
    private readonly IPutAwayRepository _putAways;
    private readonly IProductRepository _products;
    private readonly ILocationRepository _locations;
    private readonly IOneCWriteBack _oneC;
    private readonly IUnitOfWork _uow;
    private readonly IClock _clock;

    public WriteBackService(
        IOperationRepository operations, ITaskRepository tasks, IPutAwayRepository putAways,
        IProductRepository products, ILocationRepository locations, IOneCWriteBack oneC,
        IUnitOfWork uow, IClock clock)
    {
        _operations = operations;
        _tasks = tasks;
        _putAways = putAways;
        _products = products;
        _locations = locations;
        _oneC = oneC;
        _uow = uow;
        _clock = clock;
    }

    /// <summary>After a failure the record waits a while, then again.</summary>
    public static TimeSpan RetryDelay(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Max(0, attempts - 1))));

    /// <summary>
    /// What a claimed step sends: the source id of its task and the payload.
    /// </summary>
    private sealed record Claim(string SourceId, string Payload);

    /// <summary>
    /// The acceptance of a received task becomes an operation with a 1С step.
    /// </summary>
    public async Task<OperationExecution?> PlanAcceptanceAsync(
        WarehouseTask receipt, CancellationToken ct = default)
    {
        if (!ReceivingStages.IsReceiving(receipt.Type) || receipt.Status != WarehouseTaskStatus.PhysicallyConfirmed)
            return null;
        var existing = await _operations.FindByTaskAsync(receipt.Id, OperationKind.ReceiptAcceptance, ct);
        // Planning is repeatable: a second call returns the operation already stored instead of a
        // duplicate.
        if (existing is not null) return existing;

        // The id is made before the payload because the payload carries it.
        var id = Guid.NewGuid();
        var payload = OneCContract.Acceptance(id, receipt, ReceiptResult.From(receipt), await ProductsAsync(ct));
        var operation = OperationExecution.Plan(
            id, receipt.Id, OperationKind.ReceiptAcceptance, null, _clock.UtcNow,
            new Dictionary<ExternalSystem, string> { [ExternalSystem.OneC] = payload });

        await _operations.SaveAsync(operation, ct);
        return operation;
    }

    /// <summary>
    /// A put-away that is ready becomes an operation that can only happen after
    /// the acceptance in 1С — a remembered dependency on that operation.
    /// </summary>
    public async Task<OperationExecution?> PlanPlacementAsync(
        PutAwayTask putAway, CancellationToken ct = default)
    {
        if (putAway.Status != PutAwayStatus.Completed) return null;
        var existing = await _operations.FindByTaskAsync(putAway.ReceivingTaskId, OperationKind.ReceiptPlacement, ct);
        if (existing is not null) return existing;

        var acceptance = await _operations.FindByTaskAsync(
            putAway.ReceivingTaskId, OperationKind.ReceiptAcceptance, ct);
        // Without an acceptance no placement is planned, and null is returned.
        if (acceptance is null) return null;      // the receipt itself is not in 1С yet

        var receipt = await _tasks.FindByIdAsync(putAway.ReceivingTaskId, ct)
                      ?? throw new InvalidOperationException(
                          $"Receipt {putAway.ReceivingTaskId} of a put-away is missing.");

        var id = Guid.NewGuid();
        // The placement payload carries the acceptance id, and ParentId below holds the same
        // dependency for SendIfDueAsync.
        var payload = OneCContract.Placement(
            id, acceptance.Id, receipt, putAway, await ProductsAsync(ct),
            new LocationTree(await _locations.ListAsync(ct)));
        var operation = OperationExecution.Plan(
            id, receipt.Id, OperationKind.ReceiptPlacement, acceptance.Id, _clock.UtcNow,
            new Dictionary<ExternalSystem, string> { [ExternalSystem.OneC] = payload });

        await _operations.SaveAsync(operation, ct);
        // The receiving now has a placement to wait for, so its status is recalculated.
        await SyncTaskStatusAsync(receipt.Id, ct);
        return operation;
    }

    /// <summary>
    /// The status of a receiving follows its record in 1С: still waiting →
    /// uploading, confirmed → synchronized, rejected → error.
    /// </summary>
    public Task SyncTaskStatusAsync(Guid taskId, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            var task = await _tasks.FindByIdAsync(taskId, ct);
            if (task is null || !ReceivingStages.IsReceiving(task.Type)
                || task.Status is not (WarehouseTaskStatus.PhysicallyConfirmed or WarehouseTaskStatus.Synchronizing
                    or WarehouseTaskStatus.SyncFailed))
                return false;

            var operations = await _operations.ListByTaskAsync(taskId, ct);
            var acceptance = operations.FirstOrDefault(o => o.Kind == OperationKind.ReceiptAcceptance);
            if (acceptance is null) return false;

            var putAway = await _putAways.FindByReceivingTaskIdAsync(taskId, ct);
            var placement = operations.FirstOrDefault(o => o.Kind == OperationKind.ReceiptPlacement);
            // A put-away exists but its placement is not planned yet. The status is left alone,
            // otherwise a confirmed acceptance alone would mark the receiving synchronized.
            if (putAway is not null && placement is null) return false;
            var steps = (placement is null ? new[] { acceptance } : new[] { acceptance, placement })
                .Select(o => o.Step(ExternalSystem.OneC))
                .ToList();

            var rejected = steps.FirstOrDefault(s => s.Status == ExternalStepStatus.Rejected);
            var before = task.Status;
            // Received moves to uploading first, so the transitions below only have to start from
            // uploading or failed.
            if (task.Status == WarehouseTaskStatus.PhysicallyConfirmed)
                task.BeginSync();

            if (rejected is not null)
            {
                // Only an uploading task is marked failed. One already failed keeps its status and
                // first error.
                if (task.Status == WarehouseTaskStatus.Synchronizing)
                    task.MarkSyncFailed(rejected.LastError ?? "1С отклонила операцию");
            }
            else
            {
                // No step is rejected any more, for example after a manual retry, so a failed task
                // goes back to uploading.
                if (task.Status == WarehouseTaskStatus.SyncFailed)
                    task.BeginSync();                     // the missing record arrived
                // Synchronized needs every present step confirmed: the acceptance, plus the
                // placement when there is one.
                if (steps.All(s => s.Status == ExternalStepStatus.Succeeded))
                    task.MarkSynchronized(_clock.UtcNow);
            }

            // Saves only on a real change, so a pass with nothing new writes nothing.
            if (task.Status != before)
                await _tasks.SaveAsync(task, ct);
            return true;
        }, ct);

    /// <summary>
    /// A step that was still running when the terminal went away is marked
    /// interrupted, so it is sent again.
    /// </summary>
    public async Task<int> RecoverInterruptedAsync(CancellationToken ct = default)
    {
        var recovered = 0;
        // Only the 1С step is looked at. Operations whose step is not running are left untouched.
        foreach (var operation in await _operations.ListUnfinishedAsync(ct))
        {
            var step = operation.Steps.FirstOrDefault(s => s.System == ExternalSystem.OneC);
            if (step?.Status == ExternalStepStatus.Running)
            {
                operation.StepInterrupted(ExternalSystem.OneC, _clock.UtcNow);
                await _operations.SaveAsync(operation, ct);
                recovered++;
            }
        }
        return recovered;
    }

    /// <summary>
    /// Sends every unfinished operation whose step is due, then lets the
    /// statuses of the receivings follow.
    /// </summary>
    public async Task<int> SendDueAsync(CancellationToken ct = default)
    {
        var sent = 0;
        // Oldest first, so an acceptance goes before its placement.
        foreach (var operation in (await _operations.ListUnfinishedAsync(ct)).OrderBy(o => o.CreatedAt))
            if (await SendIfDueAsync(operation.Id, ct))
                sent++;

        // The statuses of the receivings follow their records.
        foreach (var task in await _tasks.ListActiveAsync(false, ct))
            if (task.Status is WarehouseTaskStatus.PhysicallyConfirmed or WarehouseTaskStatus.Synchronizing
                or WarehouseTaskStatus.SyncFailed)
                try { await SyncTaskStatusAsync(task.Id, ct); }
                catch (ConcurrencyException) { /* picked up by the next pass */ }
        return sent;
    }

    /// <summary>A manual retry of the 1С step — no special case, the same send.</summary>
    public Task<OperationExecution> RetryAsync(Guid operationId, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            var operation = await _operations.FindAsync(operationId, ct)
                            ?? throw new DomainException("operation.not_found", "Operation not found.");
            // The retry and the status update share one transaction, so a rejected task leaves the
            // failed status together with its step.
            operation.RetryStep(ExternalSystem.OneC);
            await _operations.SaveAsync(operation, ct);
            await SyncTaskStatusAsync(operation.TaskId, ct);
            return operation;
        }, ct);

    /// <summary>
    /// Sends one operation if it waits and is due; otherwise leaves it alone.
    /// </summary>
    private async Task<bool> SendIfDueAsync(Guid operationId, CancellationToken ct)
    {
        var claim = await _uow.InTransactionAsync(async () =>
        {
            var operation = await _operations.FindAsync(operationId, ct);
            var step = operation?.Steps.FirstOrDefault(s => s.System == ExternalSystem.OneC);
            if (operation is null || step is null || !step.NeedsRun)
                return null;
            // Failed steps wait RetryDelay(Attempts) after their last attempt. For example, with
            // Attempts = 3 nothing is sent until 20 s have passed since LastAttemptAt.
            if (step.Status == ExternalStepStatus.Failed && step.LastAttemptAt is { } last
                && _clock.UtcNow - last < RetryDelay(step.Attempts))
                return null;                              // still cooling down

            // A placement waits while its acceptance has not been recorded yet.
            if (operation.ParentId is { } parentId && !await IsRecordedAsync(parentId, ct))
                return null;

            var task = await _tasks.FindByIdAsync(operation.TaskId, ct);
            // The step is marked running and saved before 1С is called. If the process dies or the
            // send is cancelled, the step stays running, and RecoverInterruptedAsync is what makes
            // it sendable again.
            operation.StartStep(ExternalSystem.OneC, _clock.UtcNow);
            await _operations.SaveAsync(operation, ct);
            // A missing task still sends, with an empty source id.
            return new Claim(task?.SourceId ?? "", step.Payload);
        }, ct);
        if (claim is null)
            return false;

        WriteBackResult result;
        // The call to 1С runs outside any transaction. The claim and the recording of the result
        // are two separate short transactions around it.
        try
        {
            result = await _oneC.SendAsync(claim.SourceId, claim.Payload, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = new WriteBackResult(WriteBackOutcome.Unavailable, null, null, ex.Message);
        }

        await _uow.InTransactionAsync(async () =>
        {
            var operation = await _operations.FindAsync(operationId, ct)
                            ?? throw new InvalidOperationException($"Operation {operationId} vanished.");
            var now = _clock.UtcNow;
            switch (result.Outcome)
            {
                case WriteBackOutcome.Recorded:
                    operation.StepSucceeded(ExternalSystem.OneC, Describe(result), now);
                    break;
                case WriteBackOutcome.Rejected:
                    operation.StepRejected(ExternalSystem.OneC, result.Message ?? "1С отклонила операцию", now);
                    break;
                default:
                    operation.StepFailed(ExternalSystem.OneC, result.Message ?? "1С недоступна", now);
                    break;
            }
            await _operations.SaveAsync(operation, ct);
            return true;
        }, ct);
        return true;
    }

    private async Task<bool> IsRecordedAsync(Guid operationId, CancellationToken ct)
    {
        var operation = await _operations.FindAsync(operationId, ct);
        return operation is not null
               && operation.Steps.Any(s => s.System == ExternalSystem.OneC && s.Status == ExternalStepStatus.Succeeded);
    }

    /// <summary>
    /// Posted true means posted, false means waiting for a check in 1С, and null falls back to the
    /// bare reference or "записано".
    /// </summary>
    private static string Describe(WriteBackResult r) =>
        r is { Posted: true }
            ? $"{r.Reference} · проведено"
            : r.Posted is false
                ? $"{r.Reference} · ждёт проверки в 1С"
                : r.Reference ?? "записано";

    /// <summary>
    /// Products are keyed by id for the payload builders. A duplicate id makes ToDictionary throw.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, Product>> ProductsAsync(CancellationToken ct) =>
        (await _products.ListAsync(ct)).ToDictionary(p => p.Id);
}
