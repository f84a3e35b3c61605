namespace ZennoZo.Domain.Sync;

using ZennoZo.Domain.Common;

/// <summary>
/// Agent-side execution of one reception acceptance fanned out to external systems — the
/// problem this system exists to solve. <c>OperationStatus</c> is deliberately not stored: it
/// is derived from the steps, so a stored value could only ever disagree with them. And the
/// fan-out must not stop at the first failure: a broken at 1С and the data still returns in
/// one pass. Same shape as <c>UploadBatch</c>.
/// </summary>
public sealed class OperationExecution
{
    /// <summary>
    /// Built once from the constructor's sequence; the step set never changes after that, so the
    /// checks made there hold for the object's whole life.
    /// </summary>
    private readonly List<ExternalStep> _steps;

    public OperationExecution(
        Guid id,
        Guid taskId,
        DateTimeOffset createdAt,
        IEnumerable<ExternalStep> steps,
        OperationKind kind = OperationKind.ReceiptAcceptance,
        Guid? parentId = null,
        int version = 0,
        string? subject = null)
    {
        Id = id;
        TaskId = taskId;
        CreatedAt = createdAt;
        Kind = kind;
        ParentId = parentId;
        Version = version;
        Subject = string.IsNullOrWhiteSpace(subject) ? null : subject.Trim();

        // Materialised before the checks so the sequence is enumerated once and Count, Distinct
        // and the later lookups all see the same steps.
        _steps = steps.ToList();
        // The kind checks run before the step checks, so an operation with both a missing parent
        // and no steps reports the parent first.
        if (kind == OperationKind.ReceiptPlacement && parentId == null)
            throw new DomainException("operation.parent_required", "A placement report belongs to an acceptance.");
        // Subject is already trimmed here, so a whitespace-only subject counts as missing for
        // every kind that requires one.
        if (kind == OperationKind.ChestnyZnakAcceptance
            && (parentId == null || Subject == null))
            throw new DomainException(
                "operation.parent_required",
                "A Честный ЗНАК acceptance belongs to the 1C acceptance it is built from and to one product group.");
        if ((kind == OperationKind.EdoSellerTitle || kind == OperationKind.EdoBuyerTitle)
            && Subject == null)
            throw new DomainException("operation.subject_required", "An ЭДО title belongs to one consignment (subject).");
        if (kind == OperationKind.EtrnTitle && Subject == null)
            throw new DomainException(
                "operation.subject_required", "An ЭТрН title operation names its title (subject T1 … T4).");
        // An empty step list would make Status report Succeeded, because All over no steps is
        // true; this rule keeps that from happening.
        if (_steps.Count == 0)
            throw new DomainException("operation.no_steps", "An operation needs at least one external step.");
        // Step(system) looks a step up by its system with SingleOrDefault, which throws on
        // duplicates; this rule keeps every lookup unambiguous.
        if (_steps.Select(s => s.System).Distinct().Count() != _steps.Count)
            throw new DomainException("operation.duplicate_system", "Each external system appears once per operation.");
    }

    public Guid Id { get; }
    public Guid TaskId { get; }
    public DateTimeOffset CreatedAt { get; }

    /// <summary>What this operation delivers.</summary>
    public OperationKind Kind { get; }

    /// <summary>
    /// The operation this one belongs to: a placement report's parent is an acceptance (the
    /// placement documents are inside АПП).
    /// </summary>
    public Guid? ParentId { get; }

    /// <summary>
    /// Which consignment this operation is about — the ЭДО title's name and the sender's
    /// document number key. A 1С acceptance identifies its shipment another
    /// way (the code of the goods), so it carries none. A Честный ЗНАК acceptance must carry one.
    /// </summary>
    public string? Subject { get; }

    /// <summary>
    /// Version last written by the repository. It belongs to the persistence concern, just
    /// like <c>UploadBatch.Version</c>, which is stored the same way.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// The list itself is exposed read-only, but each step is a live object, so state changes
    /// should go through the Step* methods here.
    /// </summary>
    public IReadOnlyList<ExternalStep> Steps => _steps;

    public static OperationExecution Plan(
        Guid id,
        Guid taskId,
        DateTimeOffset at,
        params ExternalSystem[] systems)
    {
        // The idempotency key is the id in "N" format (32 hex digits, no hyphens) followed by the
        // system name, for example "3f2a…9c:OneC"; planning the same id again yields the same
        // keys.
        var steps = systems.Select(s => new ExternalStep(s, $"{id:N}:{s}"));
        return new OperationExecution(id, taskId, at, steps);
    }

    /// <summary>
    /// Plans an operation that is not 1С's reception acceptance: its kind and the steps it
    /// needs, each with the payload the worker will send (via agent order 2.1).
    /// </summary>
    public static OperationExecution Plan(
        Guid id,
        Guid taskId,
        OperationKind kind,
        Guid? parentId,
        DateTimeOffset at,
        IReadOnlyDictionary<ExternalSystem, string> payloads)
    {
        // A dictionary cannot hold a key twice, so this path never trips the duplicate-system
        // check; an empty dictionary still fails with operation.no_steps.
        var steps = payloads.Select(p => new ExternalStep(p.Key, $"{id:N}:{p.Key}", p.Value));
        // Subject is left null here, so the kinds that require a subject (Честный ЗНАК, ЭДО, ЭТрН)
        // always throw on this overload and must use the one that takes a subject.
        return new OperationExecution(id, taskId, at, steps, kind, parentId);
    }

    /// <summary>
    /// An operation that names what it is about (its ЭДО title). Agent order 2.2 delivers the
    /// list first and sends nothing until it is confirmed, so every operation from the
    /// screen carries its subject; an operation without one is rejected.
    /// </summary>
    public static OperationExecution Plan(
        Guid id,
        Guid taskId,
        OperationKind kind,
        Guid? parentId,
        string? subject,
        DateTimeOffset at,
        IReadOnlyDictionary<ExternalSystem, string> payloads)
    {
        var steps = payloads.Select(p => new ExternalStep(p.Key, $"{id:N}:{p.Key}", p.Value));
        return new OperationExecution(id, taskId, at, steps, kind, parentId, subject: subject);
    }

    /// <summary>
    /// Only sets the number; comparing versions is left to the caller.
    /// </summary>
    public void MarkPersisted(int version) => Version = version;

    /// <summary>
    /// Derived, never stored: while a step is running, or submitted with its outcome not yet
    /// known, this is Running; once every step succeeded or was skipped it is Succeeded; a
    /// failed, rejected or refused step makes it PartiallyFailed; otherwise it is Pending.
    /// </summary>
    public OperationStatus Status
    {
        get
        {
            // The order of these checks matters: anything in flight wins over a failure elsewhere,
            // so one running step and one failed step together report Running, not
            // PartiallyFailed.
            if (_steps.Any(s => s.Status == ExternalStepStatus.Running
                             || s.Status == ExternalStepStatus.Submitted
                             || s.Status == ExternalStepStatus.Uncertain))
                return OperationStatus.Running;
            // Skipped counts as done, so withdrawing the last open step can turn the whole
            // operation into Succeeded.
            if (_steps.All(s => s.Status == ExternalStepStatus.Succeeded
                             || s.Status == ExternalStepStatus.Skipped))
                return OperationStatus.Succeeded;
            // Nothing failed or was refused: what is left is pending or waiting for a
            // signature, which is not a verdict on the operation.
            if (!_steps.Any(s => s.Status == ExternalStepStatus.Failed
                              || s.Status == ExternalStepStatus.Rejected
                              || s.Status == ExternalStepStatus.AuthRequired
                              || s.Status == ExternalStepStatus.Forbidden
                              || s.Status == ExternalStepStatus.CredentialInvalid))
                return OperationStatus.Pending;
            // Reached when no step is in flight and at least one has failed, been rejected or been
            // refused, even if others succeeded.
            return OperationStatus.PartiallyFailed;
        }
    }

    /// <summary>
    /// Steps the agent may run right now. A «Не удалось отправить» or a held step is expected
    /// again by the next run, so the fan-out still must not stop at the first refusal.
    /// </summary>
    public IReadOnlyList<ExternalStep> StepsToRun()
        => _steps.Where(s => s.NeedsRun).ToList();

    /// <summary>
    /// The one step by its system. Agent order 2.1 never gets the payload of a step that does
    /// not concern the agent, so there is no generic «run this payload».
    /// </summary>
    public ExternalStep Step(ExternalSystem system)
    {
        // SingleOrDefault relies on the constructor's uniqueness rule; without it a second step
        // for the same system would throw here instead of returning one.
        var step = _steps.SingleOrDefault(s => s.System == system);
        if (step == null)
            throw new DomainException("operation.step_not_found", $"No {system} step in this operation.");
        return step;
    }

    /// <summary>
    /// Each Step* method looks the step up by system, so an unknown system fails with
    /// operation.step_not_found before the step's own state check runs.
    /// </summary>
    public void StartStep(ExternalSystem system, DateTimeOffset at) => Step(system).Start(at);

    public void StepSucceeded(ExternalSystem system, string? externalReference, DateTimeOffset at)
        => Step(system).Succeed(externalReference, at);

    public void StepFailed(
        ExternalSystem system, string error, DateTimeOffset at, DateTimeOffset? notBefore = null)
        => Step(system).Fail(error, at, notBefore);

    public void StepRejected(ExternalSystem system, string error, DateTimeOffset at)
        => Step(system).Reject(error, at);

    /// <summary>
    /// Agent order 2.1 does not say who decides a retry — that question
    /// is open on the contractor's side (в повестке точек согласования). What is defined is
    /// the agent's obligation: retry what «Не удалось отправить» names, and refuse by its own
    /// rule what «Отклонено партнёром» names. Until a decision exists the agent err on the
    /// side of trying: that is exactly what «Не удалось отправить» is FOR — a person can
    /// retry it, the agent may also retry it (сводка ожидаемого задания).
    /// </summary>
    public void RetryStep(ExternalSystem system) => Step(system).Retry();

    /// <summary>
    /// «Прервано»: the agent lost the step in flight and has no result for it
    /// (<c>OutcomeUncertainException</c> at boot). The transport holder cannot hold a
    /// one-shot result, so the step explains itself. <see cref="ExternalStep.Interrupted"/> holds his wording.
    /// </summary>
    public void StepInterrupted(ExternalSystem system, DateTimeOffset at)
        => Step(system).Interrupted(at);

    /// <summary>
    /// Skip accepts only Pending, while WithdrawStep also accepts failed, waiting and
    /// credential-refused steps.
    /// </summary>
    public void SkipStep(ExternalSystem system, string reason) => Step(system).Skip(reason);

    public void StepSubmitted(ExternalSystem system, string? externalReference, DateTimeOffset at)
        => Step(system).Submit(externalReference, at);

    public void StepUncertain(ExternalSystem system, string error, DateTimeOffset at)
        => Step(system).MarkUncertain(error, at);

    /// <summary>
    /// The account refused the step: 403. Before the add-on the storage raised
    /// this only through the background poll's catch-all — now the rejection has a named path.
    /// </summary>
    public void StepAuthRequired(ExternalSystem system, string error, DateTimeOffset at)
        => Step(system).RequireAuth(error, at);

    /// <summary>
    /// The token was refused, the agent has no key for the system it reads, or 1С refused the
    /// credential that asked for its stored one. The step stops until a person
    /// confirms new ones.
    /// </summary>
    public void StepForbidden(ExternalSystem system, string error, DateTimeOffset at)
        => Step(system).Forbid(error, at);

    /// <summary>x-reader-key-missing — no credentials on this machine. See <see cref="ExternalStep.Forbid"/>.</summary>
    public void StepCredentialInvalid(ExternalSystem system, string error, DateTimeOffset at)
        => Step(system).InvalidCredential(error, at);

    /// <summary>
    /// The agent learned state at the other side and cannot act on that state, which names one
    /// command. The step is refused rather than asked to retry forever — including, on the
    /// first version of the worker, after a command the agent never sent, so the step never
    /// left its provisional status and never reached a terminal one.
    /// </summary>
    public void StepReadRefused(ExternalSystem system, ExternalStepStatus refusal, string error)
        => Step(system).RefuseRead(refusal, error);

    /// <summary>
    /// What the other side returns here is not a number but a verdict on the whole envelope:
    /// the content the reader signed is acceptance, which cannot be signed inside it, so 1С
    /// reports «Отклонен». The step must wait for signature first and go again —
    /// otherwise it looks like a defect in the document.
    /// </summary>
    public void StepWaitingForSignature(ExternalSystem system, string error, DateTimeOffset at)
        => Step(system).WaitForSignature(error, at);

    /// <summary>
    /// On the first attempt the agent cannot tell «the request did not reach the call» from
    /// «it reached and the result was lost». This is what the step learns when it asks about
    /// a call it did not see the result of:
    /// the step becomes <see cref="ExternalStepStatus.Submitted"/> with its document number.
    /// </summary>
    public void StepFound(ExternalSystem system, string externalReference, DateTimeOffset at)
        => Step(system).Found(externalReference, at);

    /// <summary>
    /// The document is genuinely absent — only then does «Отправить заново» create a second
    /// document.
    /// </summary>
    public void StepNotFound(ExternalSystem system, string note)
        => Step(system).NotFound(note);

    /// <summary>
    /// 1С's status, reported by the agent. Only the operational outcomes:
    /// everything posted stays Submitted, which is the agent's own successful result.
    /// <paramref name="providerStatus"/> — 1С's own status of the document, passed through.
    /// </summary>
    public void StepSettled(
        ExternalSystem system,
        ExternalStepStatus outcome,
        string? error,
        DateTimeOffset at,
        string? providerStatus = null)
        => Step(system).Settle(outcome, error, at, providerStatus);

    /// <summary>
    /// The Agent traced the document at 1С and could not tell whether it was posted (a tablet
    /// with lost connectivity). That answer says nothing about the deliveries: it used to return
    /// them in bulk with no motivo, holding the task in Pending while the user read «В пути».
    /// </summary>
    public void StepLookupInconclusive(ExternalSystem system, string note)
        => Step(system).LookupInconclusive(note);

    /// <summary>
    /// What 1С says about the document afterwards — «Проверено», «Выполнено», «Отклонен».
    /// Only observed: the operational outcome is known at submit time and moved
    /// nothing, and a verdict here is not an operation outcome. It shows on the website
    /// beside the technical «Отправлено».
    /// </summary>
    public void StepObserved(ExternalSystem system, string providerStatus)
        => Step(system).Observe(providerStatus);

    /// <summary>
    /// One external system must not stop the operation: a single system may be
    /// withdrawn while the rest finish. «Отменено» is ours — the other side may still deliver
    /// the head: the cancel reached it, or the operation was deleted at the source. <see cref="ExternalStep.Withdraw"/> holds his reading.
    /// </summary>
    public void WithdrawStep(ExternalSystem system, string reason) => Step(system).Withdraw(reason);
}
