using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Sync;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

/// <summary>
/// The single place that moves external operations forward.
/// </summary>
/// <remarks>
/// <para>
/// It is handler-driven. This class does not name a system or a document: each document family is an
/// <see cref="IExternalOperationHandler"/> on top of its own gateway. The coordinator knows the operations
/// table, attempt accounting, the poll schedule, audit and the licence backlog, and nothing else.
/// </para>
/// <para>
/// One pass (<see cref="ProcessDueAsync"/>) walks every unfinished operation that a step is due on:
/// <list type="bullet">
///   <item><description>sends what has never gone out, and re-sends what failed or waits for a signature,
///   on the handler's backoff;</description></item>
///   <item><description>asks about a request whose answer was lost (the document may have been accepted);</description></item>
///   <item><description>and reads the remote state of what reached the system.</description></item>
/// </list>
/// </para>
/// <para>
/// Every transition is committed in a transaction and written to the audit log.
/// </para>
/// </remarks>
public sealed class ExternalOperationCoordinator(
    IOperationRepository operations, IUnitOfWork uow, IAuditLog audit, IClock clock,
    IEnumerable<IExternalOperationHandler> handlers, Func<ISignatureProvider?> defaultSigner,
    IEntitlements? entitlements = null, ILicenseBacklogRepository? backlog = null)
{
    /// <summary>Attachment holding a signed document. Content-scoped through the owning step.</summary>
    public const string SignatureAttachment = "signature";
    /// <summary>Attachment holding a document built once and presented to the key owner.</summary>
    public const string PreparedAttachment  = "prepared";

    private const int MaxAncestorHops = 16;

    /// <summary>
    /// The list keeps registration order; the first handler that claims an operation owns it.
    /// </summary>
    private readonly IReadOnlyList<IExternalOperationHandler> _handlers = handlers.ToList();
    /// <summary>
    /// Poll counts and times live only in memory: one entry per operation currently being polled,
    /// removed when its step settles or is re-sent.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (int Polls, DateTimeOffset Last)> _polls = new();

    /// <summary>The last licence truth observed per module — see <see cref="ObserveLicenceAsync"/>.</summary>
    private readonly ConcurrentDictionary<LicenseFeature, bool> _observed = new();

    /// <summary>Operations already inside the backlog — their step is not re-evaluated every cycle.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _inBacklog = new();

    /// <summary>Is the Agent licensed for the module this operation family belongs to?</summary>
    /// <remarks>
    /// A source sold under no module reads <c>true</c> always. <c>null</c> entitlements mean no licence seam
    /// is configured: treated as licensed.
    /// </remarks>
    public bool Licensed(ExternalSystem system)
    {
        var feature = LicensedFeature(system);
        return feature is null || entitlements is null || entitlements.HasFeature(feature.Value);
    }

    /// <summary>The module a source is sold under — <c>null</c> for the unlicensed external systems.</summary>
    public static LicenseFeature? LicensedFeature(ExternalSystem system) => system switch
    {
        ExternalSystem.ChestnyZnak => LicenseFeature.ChestnyZnak,
        ExternalSystem.Edo         => LicenseFeature.Edo,
        ExternalSystem.Etrn        => LicenseFeature.Etrn,
        ExternalSystem.Mercury     => LicenseFeature.Mercury,
        _                          => null,
    };

    /// <summary>The registered handlers, in priority order — for sections of the screen that walk families.</summary>
    public IReadOnlyList<IExternalOperationHandler> Handlers => _handlers;

    /// <summary>The handler that owns an operation — <c>null</c> if none claims it.</summary>
    public IExternalOperationHandler? HandlerFor(OperationExecution operation)
        => _handlers.FirstOrDefault(h => h.Owns(operation));

    /// <summary>The handler of a source — throws <see cref="InvalidOperationException"/> when none is registered.</summary>
    public IExternalOperationHandler Handler(string key)
        => _handlers.FirstOrDefault(h => h.Key == key)
           ?? throw new InvalidOperationException($"No external-operation handler '{key}'.");

    /// <summary>
    /// Records a new external operation and returns the one already there when the task was recorded before.
    /// </summary>
    /// <remarks>
    /// Freezing is idempotent on <c>(subject id, kind, subject)</c>: the same object re-handed by a retried call
    /// returns the existing record and its attempt history rather than writing a second copy.
    /// </remarks>
    public async Task<RegulatoryResult<FrozenOperation>> FreezeAsync<TInput>(
        IExternalOperationHandler<TInput> handler, TInput input, string actor, CancellationToken ct = default)
    {
        var built = handler.Build(input);
        if (!built.Succeeded) return built.Error!;
        var b = built.Value!;
        var replay = await operations.FindByTaskAsync(b.SubjectId, b.Kind, b.Subject, ct);
        if (replay is not null) return new FrozenOperation(replay, Created: false);

        var op = OperationExecution.Plan(b.OperationId, b.SubjectId, b.Kind, b.ParentId, b.Subject, clock.UtcNow,
            new Dictionary<ExternalSystem, string> { [handler.System] = b.Payload });
        // An event that falls in a period the Agent was not licensed for is recorded as held in the same
        // transaction as the document itself.
        var hold = await HistoricHoldAsync(handler, op, ct);
        // The save runs inside a try because a second caller may store the same task first; the
        // catch then reloads that stored copy, so a race never produces two records or an error
        // for the loser.
        try { await SaveWithHoldAsync(op, hold, ct); }
        catch (ConcurrencyException)
        {
            // Another caller froze the same task between the two statements — theirs is the copy to keep.
            var existing = await operations.FindByTaskAsync(b.SubjectId, b.Kind, b.Subject, ct)
                ?? throw new InvalidOperationException(
                    $"Operation {b.Kind}/{b.Subject} of {b.SubjectId} could not be stored.");
            return new FrozenOperation(existing, Created: false);
        }
        // The hash is read back from storage rather than computed from the built payload, so the
        // audit records what was actually persisted.
        var storedHash = await operations.PayloadSha256Async(op.Id, handler.System, ct);
        await AuditAsync(handler, "planned", op, new { actor, sha256 = storedHash, drafts = b.AuditDetails }, ct);
        // The hold is audited only after the operation is committed; an operation lost to a
        // concurrent freeze returns earlier and writes neither audit entry.
        await AuditHoldAsync(handler, op, hold, ct);
        return new FrozenOperation(op, Created: true);
    }

    /// <summary>
    /// Marks every step left mid-send as uncertain. Run once at start-up, before the first pass.
    /// </summary>
    /// <remarks>
    /// The agent can be killed mid-request; on restart those steps must not be blindly re-sent — they wait
    /// for verification. <paramref name="handlerKey"/> restricts the sweep to one family.
    /// </remarks>
    public async Task<int> RecoverInterruptedAsync(string? handlerKey = null, CancellationToken ct = default)
    {
        int recovered = 0;
        foreach (var (op, h) in await OwnedUnfinishedAsync(handlerKey, ct))
            if (op.Step(h.System).Status == ExternalStepStatus.Running)
            {
                op.StepUncertain(h.System, "Прервано: Агент остановился во время отправки — сначала проверим, дошёл ли документ", clock.UtcNow);
                await operations.SaveAsync(op, ct);
                await AuditAsync(h, "interrupted", op, new { state = "uncertain" }, ct);
                recovered++;
            }
        return recovered;
    }

    /// <summary>
    /// Advances every external operation that is due: submits what needs sending (and re-signs what waits
    /// for a signature), and reads the remote state of what was sent. Returns the number of calls made.
    /// </summary>
    /// <remarks>
    /// <paramref name="handlerKey"/> restricts the pass to one family. Operations are walked oldest first.
    /// </remarks>
    public async Task<int> ProcessDueAsync(string? handlerKey = null, CancellationToken ct = default)
    {
        // Evaluated once per cycle, up front, before this pass decides what is sendable.
        await ObserveLicenceAsync(ct);
        var owned = await OwnedUnfinishedAsync(handlerKey, ct);
        var due = owned.OrderBy(p => p.Operation.CreatedAt).ToList();

        // The held set is read once per pass; an operation released during the pass stays skipped
        // until the next pass.
        var held = backlog is null ? null : await backlog.HeldIdsAsync(ct);

        int calls = 0;
        foreach (var (op, h) in due)
            if (await RunStepAsync(h, op, force: false, held, ct)) calls++;
        return calls;
    }

    /// <summary>
    /// Advances one operation if it is due. Returns whether it advanced.
    /// </summary>
    public async Task<bool> ProcessOneAsync(Guid operationId, bool force = false, CancellationToken ct = default)
    {
        var op = await operations.FindAsync(operationId, ct);
        if (op is null) return false;

        var handler = HandlerFor(op);
        if (handler is null || !op.Steps.Any(s => s.System == handler.System)) return false;

        // The same gate the pass applies: a held step is left held until released.
        await ObserveLicenceAsync(ct);
        // Only this operation's backlog entry is read; the set then has one id or is null,
        // matching the shape the pass passes in.
        var held = backlog is not null && await backlog.FindAsync(operationId, ct) is { Status: LicenseBacklogStatus.Held }
            ? new HashSet<Guid> { operationId }
            : null;
        return await RunStepAsync(handler, op, force, held, ct);
    }

    // The phase each step status acts on — shared by the scheduled pass and the single-operation call, so the
    // latter cannot do anything the pass would not have done next. Every other status carries no action here.
    private async Task<bool> RunStepAsync(IExternalOperationHandler handler, OperationExecution op,
        bool force, IReadOnlySet<Guid>? held, CancellationToken ct)
    {
        switch (op.Step(handler.System).Status)
        {
            case ExternalStepStatus.Pending:
            case ExternalStepStatus.Failed:
            case ExternalStepStatus.WaitingForSignature:
                // The gate is consulted before anything is signed: a held operation never signs, and an
                // unlicensed operation is *parked* — not failed.
                if (!Licensed(handler.System))
                {
                    await HoldAsync(handler, op, LicenseBacklogReason.HeldUnlicensed, ct);
                    return false;
                }
                // A held operation that is licensed is still skipped until an operator releases
                // it.
                if (held?.Contains(op.Id) == true) return false;
                return handler.CanSend && await SubmitIfDueAsync(handler, op.Id, ct);
            case ExternalStepStatus.Uncertain:
                return handler.CanTrack && await LookUpIfDueAsync(handler, op.Id, force, ct);
            case ExternalStepStatus.Submitted:
                return handler.CanTrack && await PollIfDueAsync(handler, op.Id, force, ct);
            default:
                return false;
        }
    }

    /// <summary>
    /// Compares the live entitlement with the recorded periods and opens a new period for every module whose
    /// licence state changed.
    /// </summary>
    /// <remarks>
    /// At most one write per changed module per observation — see <see cref="_observed"/>. A <c>null</c>
    /// entitlements or backlog seam is a no-op. The first period of a module opens at the dawn of time.
    /// </remarks>
    public async Task ObserveLicenceAsync(CancellationToken ct = default)
    {
        if (backlog is null || entitlements is null) return;
        IReadOnlyList<LicenseModulePeriod>? periods = null;
        foreach (var module in LicensedModules.Regulatory)
        {
            var licensed = entitlements.HasFeature(module);
            // The cache makes an unchanged licence cost nothing per cycle: the backlog is read and
            // written only when a module's state differs from the last one seen in this process,
            // including the first check after start-up.
            if (_observed.TryGetValue(module, out var seen) && seen == licensed) continue;
            periods ??= await backlog.ListPeriodsAsync(ct);   // read once, and only when something changed
            var mine = periods.Where(p => p.Module == module).ToList();
            var open = mine.FirstOrDefault(p => p.Until is null);
            // A fresh process has an empty cache, so every module is compared once against the
            // stored open period; a new period opens only when none is open or its licensed flag
            // disagrees with the live entitlement.
            if (open is null || open.Licensed != licensed)
            {
                var now = clock.UtcNow;
                // The first period of a module starts at DateTimeOffset.MinValue so that every
                // earlier event falls inside some period; later periods start now.
                var since = mine.Count == 0 ? DateTimeOffset.MinValue : now;
                await backlog.OpenPeriodAsync(module, licensed, since, now, ct);
                await audit.WriteAsync(new AuditEvent(now, "licensing", licensed
                    ? "licence.module.licensed" : "licence.module.unlicensed", null,
                    JsonSerializer.Serialize(new { module = LicenseFeatures.Code(module),
                        since = mine.Count == 0 ? (DateTimeOffset?)null : now }, FrozenEnvelope.Json)), CancellationToken.None);
            }
            // Recorded even when no period was opened, so the next cycle skips this module until
            // its entitlement changes.
            _observed[module] = licensed;
        }
    }

    /// <summary>
    /// Decides the backlog entry of a document that is being recorded — and says <c>null</c> when there is
    /// nothing to record.
    /// </summary>
    /// <remarks>
    /// A document lands in the backlog when it is sendable now and the Agent has no right to send it, or when
    /// its event time falls inside a period the Agent was not licensed for.
    /// </remarks>
    private async Task<LicenseBacklogItem?> HistoricHoldAsync(IExternalOperationHandler handler, OperationExecution operation,
        CancellationToken ct)
    {
        // Nothing is held for systems sold under no module, for modules outside the regulatory
        // set, or for a step that has nothing left to run, such as an adopted one that already
        // finished.
        if (backlog is null || entitlements is null
            || LicensedFeature(handler.System) is not { } module
            || !LicensedModules.Regulatory.Contains(module)
            || !operation.Step(handler.System).NeedsRun)
            return null;

        // Observing first guarantees a period exists for the current state before the periods are
        // searched below.
        await ObserveLicenceAsync(ct);
        var eventAt = await EventAtAsync(operation, ct);
        // An operation unlicensed right now is held as planned-unlicensed; otherwise it is held
        // only if its event time falls in a recorded unlicensed period of its module.
        if (!Licensed(handler.System))
            return new LicenseBacklogItem(operation.Id, module, LicenseBacklogReason.PlannedUnlicensed,
                eventAt, clock.UtcNow, LicenseBacklogStatus.Held, null, null, null);
        var periods = await backlog.ListPeriodsAsync(ct);
        return periods.Any(p => p.Module == module && !p.Licensed && p.Contains(eventAt))
            ? new LicenseBacklogItem(operation.Id, module, LicenseBacklogReason.EventUnlicensed,
                eventAt, clock.UtcNow, LicenseBacklogStatus.Held, null, null, null)
            : null;
    }

    /// <summary>
    /// Saves a freshly frozen operation together with its optional backlog mark, atomically.
    /// </summary>
    private Task SaveWithHoldAsync(OperationExecution operation, LicenseBacklogItem? hold, CancellationToken ct)
        => hold is null
            ? operations.SaveAsync(operation, ct)
            : uow.InTransactionAsync(async () =>
              {
                  await operations.SaveAsync(operation, ct);
                  await backlog!.HoldAsync(hold, ct);
                  return true;
              }, ct);

    private async Task AuditHoldAsync(IExternalOperationHandler handler, OperationExecution operation,
        LicenseBacklogItem? hold, CancellationToken ct)
    {
        if (hold is null) return;
        // Marking the id here stops HoldAsync from trying to hold the same operation again during
        // the next pass.
        _inBacklog[operation.Id] = 0;
        await AuditAsync(handler, "licence-held", operation,
            new { module = LicenseFeatures.Code(hold.Module), reason = hold.Reason.ToString(), eventAt = hold.EventAt }, ct);
    }

    /// <summary>Marks an unlicensed operation as parked — first observation only, see <see cref="_inBacklog"/>.</summary>
    private async Task HoldAsync(IExternalOperationHandler handler, OperationExecution operation,
        LicenseBacklogReason reason, CancellationToken ct)
    {
        // The in-memory set only skips repeat work; after a restart the set is empty and
        // backlog.HoldAsync is called again, and its result decides whether a second audit entry
        // is written.
        if (backlog is null || LicensedFeature(handler.System) is not { } module
            || !LicensedModules.Regulatory.Contains(module) || _inBacklog.ContainsKey(operation.Id))
            return;
        var eventAt = await EventAtAsync(operation, ct);
        if (await backlog.HoldAsync(new LicenseBacklogItem(operation.Id, module, reason, eventAt,
            clock.UtcNow, LicenseBacklogStatus.Held, null, null, null), ct))
            await AuditAsync(handler, "licence-held", operation,
                new { module = LicenseFeatures.Code(module), reason = reason.ToString(), eventAt }, ct);
        // Set even when the backlog reported no new hold, so an operation already held is not
        // re-examined every cycle.
        _inBacklog[operation.Id] = 0;
    }

    /// <summary>
    /// The moment from which the licence state of this operation is judged — the earliest creation time along
    /// its chain of parent operations.
    /// </summary>
    /// <remarks>The depth cap protects against a corrupt or cyclic chain.</remarks>
    public async Task<DateTimeOffset> EventAtAsync(OperationExecution operation, CancellationToken ct = default)
    {
        var earliest = operation.CreatedAt;
        var parent = operation.ParentId;
        // Example: with MaxAncestorHops at 16, at most 16 parents are read; a cycle or a deeper
        // chain stops there and the earliest time seen so far is used. A parent that cannot be
        // found also ends the walk.
        for (int hops = 0; parent is { } id && hops < MaxAncestorHops; hops++)
        {
            var p = await operations.FindAsync(id, ct);
            if (p is null) break;
            if (p.CreatedAt < earliest) earliest = p.CreatedAt;
            parent = p.ParentId;
        }
        return earliest;
    }

    /// <summary>Documents parked by the licence filter — the operator's backlog screen.</summary>
    public async Task<IReadOnlyList<LicenseBacklogItem>> BacklogAsync(LicenseFeature? module = null,
        CancellationToken ct = default)
        => backlog is null ? [] : await backlog.ListAsync(module, ct);

    /// <summary>Every licensed period of the site, for the module selector on the screen.</summary>
    public async Task<IReadOnlyList<LicenseModulePeriod>> LicencePeriodsAsync(CancellationToken ct = default)
        => backlog is null ? [] : await backlog.ListPeriodsAsync(ct);

    /// <summary>
    /// Releases held documents so they may be sent.
    /// </summary>
    /// <remarks>
    /// Refused as a whole while any selected document's module is not in the licence. The <c>reason</c> is
    /// mandatory and journalled per document.
    /// </remarks>
    public async Task<int> ReleaseHeldAsync(IReadOnlyCollection<Guid> operationIds, string reason, string actor,
        CancellationToken ct = default)
    {
        var (items, why) = await HeldItemsAsync(operationIds, reason, ct);
        // All items are checked before any is released, so one unlicensed module refuses the whole
        // batch and nothing is changed.
        foreach (var item in items)
            if (entitlements is not null && !entitlements.HasFeature(item.Module))
                throw new DomainException("backlog.module_not_licensed",
                    "Модуль «" + LicenseFeatures.Title(item.Module) + "» не входит в лицензию — сначала установите лицензию с ним.");

        int released = 0;
        foreach (var item in items)
        {
            // A decision that the backlog does not accept, for example one already made by someone
            // else, is skipped and not counted.
            if (!await backlog!.DecideAsync(item.OperationId, LicenseBacklogStatus.Released, clock.UtcNow, actor, why, ct))
                continue;
            released++;
            var operation = await operations.FindAsync(item.OperationId, ct);
            if (operation is not null && HandlerFor(operation) is { } handler)
                await AuditAsync(handler, "licence-released", operation, new { actor, reason = why }, ct);
        }
        return released;
    }

    /// <summary>
    /// Abandons held documents — they will not be signed or sent, and their steps are withdrawn with a
    /// mandatory reason.
    /// </summary>
    public async Task<int> DismissHeldAsync(IReadOnlyCollection<Guid> operationIds, string reason, string actor,
        CancellationToken ct = default)
    {
        var (items, why) = await HeldItemsAsync(operationIds, reason, ct);
        int dismissed = 0;
        foreach (var item in items)
        {
            // The step is withdrawn before the backlog decision is recorded; if the decision is
            // then refused, the step stays withdrawn but is not counted or audited as dismissed.
            var operation = await WithdrawAsync(item.OperationId, "Не отправляется по решению администратора: " + why, actor, ct);
            if (!await backlog!.DecideAsync(item.OperationId, LicenseBacklogStatus.Dismissed, clock.UtcNow, actor, why, ct))
                continue;
            dismissed++;
            if (HandlerFor(operation) is { } handler)
                await AuditAsync(handler, "licence-dismissed", operation, new { actor, reason = why }, ct);
        }
        return dismissed;
    }

    /// <summary>Shared guards of the two licence-backlog decisions.</summary>
    private async Task<(IReadOnlyList<LicenseBacklogItem> Items, string Why)> HeldItemsAsync(
        IReadOnlyCollection<Guid> operationIds, string reason, CancellationToken ct)
    {
        if (backlog is null)
            throw new DomainException("backlog.not_available",
                "Этот Агент не ведёт список документов периода без лицензии.");
        // A null reason reads as empty, and whitespace alone counts as no reason.
        var why = (reason ?? "").Trim();
        if (why.Length == 0)
            throw new DomainException("backlog.reason_required", "Укажите причину решения — она сохраняется в журнале.");
        if (operationIds.Count == 0)
            throw new DomainException("backlog.nothing_selected", "Не выбрано ни одного документа.");

        var items = new List<LicenseBacklogItem>();
        // Duplicate ids are collapsed; any id that is not currently held refuses the whole request
        // before anything changes.
        foreach (var id in operationIds.Distinct())
            items.Add(await backlog.FindAsync(id, ct) is { Status: LicenseBacklogStatus.Held } item
                ? item
                : throw new DomainException("backlog.not_held", $"Документ {id} не ждёт решения (уже решён или не из этого списка)."));
        return (items, why);
    }

    /// <summary>
    /// Records what an administrator found out of band about a step whose outcome was uncertain.
    /// </summary>
    /// <remarks>
    /// <paramref name="foundReference"/> given: the document is there, its reference is stored and the
    /// ordinary tracking takes it from there. Empty: it was never delivered and will be sent again.
    /// </remarks>
    public Task<OperationExecution> ResolveUncertainAsync(Guid operationId, string? foundReference, string actor,
        CancellationToken ct = default)
        => ChangeAsync(operationId, (o, system) =>
        {
            if (foundReference is { Length: > 0 })
            {
                // Dropping the poll counter restarts the backoff, so the found reference is polled
                // without the delay left from earlier polls.
                _polls.TryRemove(operationId, out _);   // a fresh tracking window for the rediscovered reference
                o.StepFound(system, foundReference, clock.UtcNow);
            }
            else o.StepNotFound(system, "Человек проверил: у получателя документа нет — будет отправлен снова теми же байтами");
        }, "resolved",
            new { actor, decision = string.IsNullOrEmpty(foundReference) ? "not-found" : "found", foundReference }, ct);

    /// <summary>Withdraws the step of an operation with a reason.</summary>
    public Task<OperationExecution> WithdrawAsync(Guid operationId, string reason, string actor,
        CancellationToken ct = default)
        => ChangeAsync(operationId, (o, system) => o.WithdrawStep(system, reason),
            "withdrawn", new { actor, reason }, ct);

    private async Task<OperationExecution> ChangeAsync(Guid operationId, Action<OperationExecution, ExternalSystem> change,
        string auditEvent, object? details, CancellationToken ct)
    {
        IExternalOperationHandler? owner = null;
        var operation = await uow.InTransactionAsync(async () =>
        {
            var o = await operations.FindAsync(operationId, ct)
                ?? throw new DomainException("operation.not_found", "Operation not found.");
            owner = HandlerFor(o)
                ?? throw new DomainException("operation.no_handler", "This operation is not an external document.");
            change(o, owner.System);
            await operations.SaveAsync(o, ct);
            return o;
        }, ct);
        // Auditing happens after the transaction commits, so a rolled-back change is never
        // journalled.
        await AuditAsync(owner!, auditEvent, operation, details, ct);
        return operation;
    }

    /// <summary>
    /// Records an operation that was already carried out elsewhere, in the state it reached there.
    /// </summary>
    public async Task<RegulatoryResult<FrozenOperation>> AdoptAsync<TInput>(
        IExternalOperationHandler<TInput> handler, TInput input, ExternalAdoption adoption, string actor,
        CancellationToken ct = default)
    {
        // Running describes an in-flight request in this process, so an adopted operation cannot
        // start in it.
        if (adoption.Status is ExternalStepStatus.Running)
            throw new ArgumentException($"An operation is not adopted as {adoption.Status}.", nameof(adoption));

        var built = handler.Build(input);
        if (!built.Succeeded) return built.Error!;
        var b = built.Value!;
        var replay = await operations.FindByTaskAsync(b.SubjectId, b.Kind, b.Subject, ct);
        if (replay is not null) return new FrozenOperation(replay, Created: false);

        var now = clock.UtcNow;
        // Statuses that mean nothing was sent adopt with an empty attempt history; any other
        // status gets one synthetic attempt, with missing start and finish times falling back to
        // each other and then to now.
        var attempts = adoption.Status is ExternalStepStatus.Pending or ExternalStepStatus.WaitingForSignature
            ? new List<StepAttempt>()
            : new List<StepAttempt>
            {
                new(1, adoption.StartedAt ?? now, adoption.FinishedAt ?? adoption.StartedAt ?? now,
                    adoption.Status, adoption.LastError, adoption.ExternalReference),
            };
        var step = new ExternalStep(handler.System, $"{b.OperationId:N}:{handler.System}", b.Payload,
            adoption.Status == ExternalStepStatus.WaitingForSignature ? ExternalStepStatus.Pending : adoption.Status,
            adoption.LastError, adoption.ExternalReference, null, attempts, adoption.NotBefore,
            adoption.Status == ExternalStepStatus.Uncertain && adoption.AwaitsPerson,
            adoption.ProviderStatus, null);
        var op = new OperationExecution(b.OperationId, b.SubjectId, now, [step], b.Kind, b.ParentId, 0, b.Subject);

        var hold = await HistoricHoldAsync(handler, op, ct);
        try { await SaveWithHoldAsync(op, hold, ct); }
        catch (ConcurrencyException)
        {
            var existing = await operations.FindByTaskAsync(b.SubjectId, b.Kind, b.Subject, ct)
                ?? throw new InvalidOperationException(
                    $"Operation {b.Kind}/{b.Subject} of {b.SubjectId} could not be stored.");
            return new FrozenOperation(existing, Created: false);
        }
        // A signature made elsewhere is stored so that SignOnceAsync reuses it instead of signing
        // the document again.
        if (adoption.Signature is { Length: > 0 } signature)
            await operations.AttachOnceAsync(op.Id, handler.System, SignatureAttachment, Convert.ToBase64String(signature), ct);
        var storedHash = await operations.PayloadSha256Async(op.Id, handler.System, ct);
        await AuditAsync(handler, "adopted", op, new
        {
            actor, sha256 = storedHash, signed = adoption.Signature is { Length: > 0 },
            status = adoption.Status.ToString(), drafts = b.AuditDetails,
        }, ct);
        await AuditHoldAsync(handler, op, hold, ct);
        return new FrozenOperation(op, Created: true);
    }

    /// <summary>Puts a finished or failed step back on the sending queue, at the operator's request.</summary>
    public Task<OperationExecution> RetryAsync(Guid operationId, string actor, CancellationToken ct = default)
        => uow.InTransactionAsync(async () =>
        {
            var operation = await operations.FindAsync(operationId, ct)
                ?? throw new DomainException("operation.not_found", "Operation not found.");
            var handler = HandlerFor(operation)
                ?? throw new DomainException("operation.no_handler", "This operation is not an external document.");
            operation.RetryStep(handler.System);
            await operations.SaveAsync(operation, ct);
            await AuditAsync(handler, "retried", operation, new { actor }, ct);
            return operation;
        }, ct);

    // Claims the step under the transaction (respecting the backoffs), then checks integrity, signs and submits.
    private async Task<bool> SubmitIfDueAsync(IExternalOperationHandler handler, Guid operationId, CancellationToken ct)
    {
        var system = handler.System;
        var timing = handler.Timing;
        // Claiming and marking the step Running happen in one transaction, so two passes cannot
        // both send it; the status reaches Running before any network call.
        var claimed = await uow.InTransactionAsync<OperationExecution?>(async () =>
        {
            var op = await operations.FindAsync(operationId, ct);
            var step = op?.Steps.FirstOrDefault(s => s.System == system);
            if (step is null || !step.NeedsRun) return null;
            // Example: after the third failure the step waits timing.RetryDelay(3) from the last
            // attempt before the next send is claimed.
            if (step.Status == ExternalStepStatus.Failed && step.LastAttemptAt is { } failedAt
                && clock.UtcNow - failedAt < timing.RetryDelay(step.Attempts))
                return null;
            if (step.Status == ExternalStepStatus.WaitingForSignature && step.LastAttemptAt is { } askedAt
                && clock.UtcNow - askedAt < timing.WaitingForSignatureRetry)
                return null;
            // NotBefore carries a capped Retry-After from RecordErrorAsync and applies to every
            // sendable status.
            if (step.NotBefore is { } notBefore && clock.UtcNow < notBefore) return null;
            op!.StartStep(system, clock.UtcNow);
            await operations.SaveAsync(op, ct);
            return op;
        }, ct);
        if (claimed is null) return false;

        var stepNow = claimed.Step(system);
        var request = handler.Thaw(claimed, stepNow);
        var storedHash = await operations.PayloadSha256Async(claimed.Id, system, ct);
        // A payload whose stored hash no longer matches its bytes is rejected without signing or
        // sending. A missing stored hash skips only this comparison.
        if (!request.Intact
            || storedHash is not null && storedHash != ExternalHash.Sha256(Encoding.UTF8.GetBytes(stepNow.Payload)))
        {
            await RecordAsync(handler, claimed.Id,
                o => o.StepRejected(system, "Сохранённый документ повреждён (SHA-256 не совпадает) — не отправлен", clock.UtcNow),
                "integrity-failed", null, ct);
            // Returns true because a state change was recorded, even though nothing reached the
            // remote system.
            return true;
        }

        var signed = await SignOnceAsync(handler, claimed, request, ct);
        if (!signed.Succeeded)
        {
            await RecordErrorAsync(handler, claimed.Id, signed.Error!, "signing", ct);
            return true;
        }

        var submitted = await handler.SubmitAsync(claimed, request, signed.Value, ct);
        if (!submitted.Succeeded)
        {
            await RecordErrorAsync(handler, claimed.Id, submitted.Error!, "submit", ct);
            return true;
        }

        var submission = submitted.Value!;
        // A new submission starts its poll schedule from zero.
        _polls.TryRemove(claimed.Id, out _);
        await RecordAsync(handler, claimed.Id, o =>
        {
            o.StepSubmitted(system, submission.ExternalReference, clock.UtcNow);
            // A submission the handler reports as settled goes straight to Succeeded without
            // polling.
            if (submission.Settled)
                o.StepSettled(system, ExternalStepStatus.Succeeded, null, clock.UtcNow, null);
        }, "submitted", new
        {
            reference = submission.ExternalReference, sha256 = request.BodySha256, attempt = stepNow.Attempts,
            signed = signed.Value is not null, settled = submission.Settled ? true : (bool?)null,
        }, ct);
        return true;
    }

    // A signature, once made, is stored and reused: the document is never signed twice.
    private async Task<RegulatoryResult<SignedRequest>> SignOnceAsync(IExternalOperationHandler handler,
        OperationExecution operation, FrozenRequest request, CancellationToken ct)
    {
        var system = handler.System;
        var preparedJson = await operations.FindAttachmentAsync(operation.Id, system, PreparedAttachment, ct);
        var prepared = PreparedFrom(preparedJson);
        // A prepared file whose content no longer matches its own recorded hash is refused rather
        // than signed.
        if (prepared is not null && ExternalHash.Sha256(prepared.Content) != prepared.Sha256)
            return new RegulatoryError(RegulatoryErrorKind.Refused, "INTEGRITY",
                "Подготовленный к подписи файл повреждён (SHA-256 не совпадает).", null);

        var stored = await operations.FindAttachmentAsync(operation.Id, system, SignatureAttachment, ct);
        // With a stored signature the signing step is skipped entirely, and the bytes sent are the
        // prepared content when present, so a re-send carries the same bytes and signature.
        if (stored is not null)
            return new SignedRequest(prepared?.Content ?? request.Body, Convert.FromBase64String(stored),
                prepared?.Reference, prepared?.FileName ?? request.FileName);

        var required = await handler.SignRequirementsAsync(operation, request, prepared, ct);
        if (!required.Succeeded) return required.Error!;
        var requirement = required.Value!;
        // SignatureKind.None yields a successful result with no signature; the submit path reads
        // that as an unsigned send.
        if (requirement.Kind == SignatureKind.None) return (SignedRequest?)null;

        // The prepared document is built only once; AttachOnceAsync returns whatever is stored, so
        // a concurrent writer's copy wins and is reread.
        if (prepared is null && requirement.Content is { } toPrepare)
        {
            var state = JsonSerializer.Serialize(new PreparedState(toPrepare.Reference, toPrepare.FileName,
                ExternalHash.Sha256(toPrepare.Content), Convert.ToBase64String(toPrepare.Content)), FrozenEnvelope.Json);
            preparedJson = await operations.AttachOnceAsync(operation.Id, system, PreparedAttachment, state, ct);
            prepared = PreparedFrom(preparedJson);
        }

        var content = prepared?.Content ?? request.Body;
        RegulatoryResult<byte[]> signature;
        if (requirement.Kind == SignatureKind.Delegated)
            signature = await requirement.Sign(content, ct);
        else
        {
            var signer = requirement.Signer ?? defaultSigner();
            // A missing signer is reported as waiting for a signature, which can be retried; a
            // signer without a thumbprint is a configuration error.
            if (signer is null || string.IsNullOrWhiteSpace(requirement.Thumbprint))
                signature = signer is null
                    ? new RegulatoryError(RegulatoryErrorKind.Unavailable, "WAITING_FOR_SIGNATURE",
                        "[SIGNER_UNAVAILABLE] Подпись недоступна: в этом Агенте нет подписывающего модуля.", null)
                    : new RegulatoryError(RegulatoryErrorKind.NotConfigured, "CERTIFICATE_NOT_SET",
                        "Не выбран сертификат для подписи.", null);
            else
            {
                SignatureResult result;
                // The purpose scope is disposed right after the call, so it covers only this
                // signing.
                using (SigningPurpose.Use(requirement.Purpose))
                    result = await signer.SignCmsAsync(requirement.Thumbprint, content, requirement.Detached, ct);
                var error = SignatureErrors.ToRegulatoryError(result, handler.AuditActor);
                signature = error is not null ? error : result.Signature;
            }
        }
        if (!signature.Succeeded) return signature.Error!;

        // The kept signature is read back from AttachOnceAsync, so if two signings raced, both
        // send the first stored signature.
        var kept = await operations.AttachOnceAsync(operation.Id, system, SignatureAttachment,
            Convert.ToBase64String(signature.Value!), ct);
        return new SignedRequest(content, Convert.FromBase64String(kept), prepared?.Reference,
            prepared?.FileName ?? request.FileName);
    }

    private static PreparedContent? PreparedFrom(string? json)
    {
        if (json is null) return null;
        var state = JsonSerializer.Deserialize<PreparedState>(json, FrozenEnvelope.Json)!;
        return new PreparedContent(Convert.FromBase64String(state.Content), state.Sha256, state.Reference, state.FileName);
    }

    /// <summary>The document prepared for the key owner's signature, if one was stored.</summary>
    public async Task<PreparedContent?> PreparedAsync(OperationExecution operation, ExternalSystem system,
        CancellationToken ct = default)
        => PreparedFrom(await operations.FindAttachmentAsync(operation.Id, system, PreparedAttachment, ct));

    // Asks the remote system whether a document whose answer was lost did arrive.
    private async Task<bool> LookUpIfDueAsync(IExternalOperationHandler handler, Guid operationId, bool force,
        CancellationToken ct)
    {
        var system = handler.System;
        var op = await operations.FindAsync(operationId, ct);
        var step = op?.Steps.FirstOrDefault(s => s.System == system);
        if (step is null || step.Status != ExternalStepStatus.Uncertain) return false;
        // Unless forced, a step marked for a person is never looked up automatically, and other
        // lookups wait UncertainLookupDelay after the last attempt.
        if (!force && (step.AwaitsPerson
            || step.LastAttemptAt is { } last && clock.UtcNow - last < handler.Timing.UncertainLookupDelay))
            return false;

        var request = handler.Thaw(op!, step);
        // The search window starts at the first attempt, or at creation when there is no history,
        // so an earlier accepted send is still found.
        var since = step.History.Count > 0 ? step.History[0].StartedAt : op!.CreatedAt;
        var found = await handler.LookupAsync(op!, request, since, ct);
        if (!found.Succeeded)
        {
            if (await RefuseReadIfIdentityAsync(handler, operationId, found.Error!, "lookup", ct)) return true;
            if (found.Error!.Code == "LOOKUP_INCONCLUSIVE")
            {
                // The same inconclusive message is not written twice, so a step already awaiting a
                // person with this error produces no new history each pass.
                if (!(step.AwaitsPerson && step.LastError == found.Error.Message))
                    await RecordAsync(handler, operationId,
                        o => o.StepLookupInconclusive(system, found.Error.Message),
                        "lookup", new { state = "inconclusive", error = found.Error.Message }, ct);
                return true;
            }
            // Other lookup failures leave the step unchanged, so it is looked up again after the
            // delay; only the audit records the failure.
            await AuditAsync(handler, "lookup", op!,
                new { state = "lookup-failed", code = found.Error.Code, error = found.Error.Message }, ct);
            return true;
        }

        var reference = found.Value;
        if (reference is not null)
        {
            _polls.TryRemove(operationId, out _);
            await RecordAsync(handler, operationId, o => o.StepFound(system, reference, clock.UtcNow),
                "lookup", new { state = "found", reference }, ct);
        }
        else
            await RecordAsync(handler, operationId,
                o => o.StepNotFound(system, "Документ не найден у получателя после сбоя — будет отправлен снова"),
                "lookup", new { state = "not-found" }, ct);
        return true;
    }

    // Reads the remote state of a document that reached the system, on the handler's poll schedule.
    private async Task<bool> PollIfDueAsync(IExternalOperationHandler handler, Guid operationId, bool force,
        CancellationToken ct)
    {
        var system = handler.System;
        var op = await operations.FindAsync(operationId, ct);
        var step = op?.Steps.FirstOrDefault(s => s.System == system);
        if (step is null || step.Status != ExternalStepStatus.Submitted || step.ExternalReference is not { } reference)
            return false;

        var polls = _polls.TryGetValue(operationId, out var seen) ? seen : (Polls: 0, Last: DateTimeOffset.MinValue);
        // Unless forced, the first poll runs at once; after n polls the next waits PollDelay(n)
        // from the last. The counters are in memory only and restart after a process restart.
        if (!force && polls.Polls > 0 && clock.UtcNow - polls.Last < handler.Timing.PollDelay(polls.Polls))
            return false;
        // The poll is counted before the call, so a failed poll still advances the backoff.
        _polls[operationId] = (polls.Polls + 1, clock.UtcNow);

        var result = await handler.PollAsync(op!, handler.Thaw(op!, step), reference, ct);
        if (!result.Succeeded)
        {
            if (await RefuseReadIfIdentityAsync(handler, operationId, result.Error!, "poll", ct)) return true;
            await AuditAsync(handler, "status", op!,
                new { reference, state = "status-failed", code = result.Error!.Code }, ct);
            return true;
        }

        var outcome = result.Value!;
        var errors = outcome.ErrorList.Count > 0 ? string.Join("; ", outcome.ErrorList) : null;
        switch (outcome.State)
        {
            case ExternalPollState.Succeeded:
                _polls.TryRemove(operationId, out _);
                await RecordAsync(handler, operationId,
                    o => o.StepSettled(system, ExternalStepStatus.Succeeded, null, clock.UtcNow, outcome.ProviderStatus),
                    "status", new { reference, providerStatus = outcome.ProviderStatus, state = "succeeded" }, ct);
                break;
            case ExternalPollState.Rejected:
                _polls.TryRemove(operationId, out _);
                await RecordAsync(handler, operationId,
                    o => o.StepSettled(system, ExternalStepStatus.Rejected,
                        outcome.Note ?? "Документ отклонён (" + outcome.ProviderStatus + "): " + (errors ?? "без пояснений"),
                        clock.UtcNow, outcome.ProviderStatus),
                    "status", new { reference, providerStatus = outcome.ProviderStatus, state = "rejected", errors = outcome.ErrorList }, ct);
                break;
            case ExternalPollState.FailedRetryable:
                // A retryable technical failure moves the step back to Failed, so the next pass
                // re-sends it.
                _polls.TryRemove(operationId, out _);
                await RecordAsync(handler, operationId,
                    o => o.StepSettled(system, ExternalStepStatus.Failed,
                        outcome.Note ?? $"Техническая ошибка ({outcome.ProviderStatus}): {errors ?? "без пояснений"} — будет отправлен снова",
                        clock.UtcNow, outcome.ProviderStatus),
                    "status", new { reference, providerStatus = outcome.ProviderStatus, state = "technical-error", errors = outcome.ErrorList }, ct);
                break;
            default:
                // Still processing: only a changed provider status is written to the step.
                if (outcome.ProviderStatus is not null && outcome.ProviderStatus != step.ProviderStatus)
                    await RecordAsync(handler, operationId, o => o.StepObserved(system, outcome.ProviderStatus),
                        "status", new { reference, providerStatus = outcome.ProviderStatus, state = "processing" }, ct);
                else
                    await AuditAsync(handler, "status", op!,
                        new { reference, providerStatus = outcome.ProviderStatus, state = "processing" }, ct);
                break;
        }
        return true;
    }

    /// <summary>When the next poll of an operation is due — <c>null</c> when it has not been polled yet.</summary>
    public DateTimeOffset? NextPollAt(OperationExecution operation)
    {
        var handler = HandlerFor(operation);
        // Null also when the operation has no handler; the value is in-memory and lost on restart.
        if (handler is null || !_polls.TryGetValue(operation.Id, out var polls) || polls.Polls == 0) return null;
        return polls.Last + handler.Timing.PollDelay(polls.Polls);
    }

    // A read refused because of the account's identity (authentication, permission, credentials) stops the
    // step in a state of its own rather than looping the read.
    private async Task<bool> RefuseReadIfIdentityAsync(IExternalOperationHandler handler, Guid operationId,
        RegulatoryError error, string stage, CancellationToken ct)
    {
        (ExternalStepStatus? Status, string Event) refusal = handler.ClassifyError(error) switch
        {
            ExternalErrorClass.AuthRequired      => (ExternalStepStatus.AuthRequired, "auth-required"),
            ExternalErrorClass.Forbidden         => (ExternalStepStatus.Forbidden, "forbidden"),
            ExternalErrorClass.CredentialInvalid => (ExternalStepStatus.CredentialInvalid, "credential-invalid"),
            _                                    => (null, ""),
        };
        if (refusal.Status is not { } status) return false;

        // A read refused for the account's identity ends this poll schedule; the step leaves
        // Processing, so the read is not repeated every cycle.
        _polls.TryRemove(operationId, out _);
        await RecordAsync(handler, operationId, o => o.StepReadRefused(handler.System, status, ErrorText(error)),
            refusal.Event, new
            {
                stage, code = error.Code, kind = error.Kind.ToString(), error = error.Message, provider = error.ProviderMessage,
                readRefused = true,
            }, ct);
        return true;
    }

    private static string ErrorText(RegulatoryError error)
        => error.ProviderMessage is { Length: > 0 } provider
            ? $"{error.Code}: {error.Message} ({provider})"
            : error.Code + ": " + error.Message;

    private Task RecordErrorAsync(IExternalOperationHandler handler, Guid operationId, RegulatoryError error, string stage,
        CancellationToken ct)
    {
        var system = handler.System;
        var text = ErrorText(error);
        var now = clock.UtcNow;
        // Retry-After is honoured, capped by the handler's longest retry.
        DateTimeOffset? notBefore = error.RetryAfter is { } after && after > TimeSpan.Zero
            ? now + (after < handler.Timing.RetryMax ? after : handler.Timing.RetryMax)
            : null;
        var details = new
        {
            stage, code = error.Code, kind = error.Kind.ToString(), error = error.Message, provider = error.ProviderMessage,
            retryAfterSeconds = error.RetryAfter is { } wait ? (int)wait.TotalSeconds : (int?)null,
        };
        // Only the default branch applies NotBefore; every classified error moves the step to its
        // own status instead.
        return handler.ClassifyError(error) switch
        {
            ExternalErrorClass.WaitingForSignature => RecordAsync(handler, operationId,
                o => o.StepWaitingForSignature(system, text, now), "waiting-for-signature", details, ct),
            ExternalErrorClass.Uncertain => RecordAsync(handler, operationId,
                o => o.StepUncertain(system, text, now), "uncertain", details, ct),
            ExternalErrorClass.Rejected => RecordAsync(handler, operationId,
                o => o.StepRejected(system, text, now), "rejected", details, ct),
            ExternalErrorClass.AuthRequired => RecordAsync(handler, operationId,
                o => o.StepAuthRequired(system, text, now), "auth-required", details, ct),
            ExternalErrorClass.Forbidden => RecordAsync(handler, operationId,
                o => o.StepForbidden(system, text, now), "forbidden", details, ct),
            ExternalErrorClass.CredentialInvalid => RecordAsync(handler, operationId,
                o => o.StepCredentialInvalid(system, text, now), "credential-invalid", details, ct),
            _ => RecordAsync(handler, operationId,
                o => o.StepFailed(system, text, now, notBefore), "failed", details, ct),
        };
    }

    private async Task RecordAsync(IExternalOperationHandler handler, Guid operationId, Action<OperationExecution> change,
        string auditEvent, object? details, CancellationToken ct)
    {
        var operation = await uow.InTransactionAsync(async () =>
        {
            var o = await operations.FindAsync(operationId, ct)
                ?? throw new InvalidOperationException($"Operation {operationId} vanished.");
            change(o);
            await operations.SaveAsync(o, ct);
            return o;
        }, ct);
        await AuditAsync(handler, auditEvent, operation, details, ct);
    }

    private async Task<IReadOnlyList<(OperationExecution Operation, IExternalOperationHandler Handler)>> OwnedUnfinishedAsync(
        string? handlerKey, CancellationToken ct)
    {
        var result = new List<(OperationExecution Operation, IExternalOperationHandler Handler)>();
        foreach (var op in await operations.ListUnfinishedAsync(ct))
        {
            var handler = HandlerFor(op);
            if (handler is null) continue;
            if (handlerKey is not null && handler.Key != handlerKey) continue;
            // Operations whose handler's system has no step are skipped, because every phase reads
            // that step.
            if (op.Steps.Any(s => s.System == handler.System))
                result.Add((op, handler));
        }
        return result;
    }

    private async Task AuditAsync(IExternalOperationHandler handler, string auditEvent, OperationExecution operation,
        object? details, CancellationToken ct)
    {
        // Audit failures are swallowed and the write ignores the caller's token, so a cancelled
        // pass still journals state it has already committed.
        try
        {
            var step = operation.Steps.FirstOrDefault(s => s.System == handler.System);
            var json = JsonSerializer.Serialize(new
            {
                id = operation.Id, taskId = operation.TaskId, kind = operation.Kind.ToString(),
                subject = operation.Subject, status = step?.Status.ToString(), attempts = step?.Attempts, details,
            }, FrozenEnvelope.Json);
            await audit.WriteAsync(new AuditEvent(clock.UtcNow, handler.AuditActor,
                handler.AuditTopic(operation) + "." + auditEvent, null, json), CancellationToken.None);
        }
        catch (Exception)
        {
            // An audit write that fails does not fail the operation.
        }
    }

    private sealed record PreparedState(string Reference, string FileName, string Sha256, string Content);
}
