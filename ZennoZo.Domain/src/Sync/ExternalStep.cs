namespace ZennoZo.Domain.Sync;

using ZennoZo.Domain.Common;

/// <summary>
/// One delivery of an operation to one external system: <c>{идентификатор задания}:{система}</c>
/// (what makes the endpoints safe against resend). Put it from 1С into the
/// field «Код» of the «ПоступлениеТоваровУслуг»: the agent finds the document by the value it
/// self assigns, it never invents a second number. <see cref="ExternalReference"/>
/// still holds 1С's number — what the website shows the person.
/// Attempt history is ours, not the contract's: the contract fixes no such method.
/// </summary>
public sealed partial class ExternalStep
{
    /// <summary>
    /// Holds one entry per attempt. A fresh attempt is added only in Start; the other transitions
    /// overwrite the last entry.
    /// </summary>
    private readonly List<StepAttempt> _history;

    public ExternalStep(
        ExternalSystem system,
        string idempotencyKey,
        string? payload = null,
        ExternalStepStatus status = ExternalStepStatus.Pending,
        string? lastError = null,
        string? externalReference = null,
        string? skipReason = null,
        IEnumerable<StepAttempt>? history = null,
        DateTimeOffset? notBefore = null,
        bool awaitsPerson = false,
        string? providerStatus = null,
        ExternalStepStatus? resumeTo = null)
    {
        System = system;
        IdempotencyKey = idempotencyKey;
        Payload = payload;
        Status = status;
        LastError = lastError;
        ExternalReference = externalReference;
        SkipReason = skipReason;
        // When no history is given, Attempts starts at 0 and LastAttemptAt is null.
        _history = history?.ToList() ?? [];
        NotBefore = notBefore;
        AwaitsPerson = awaitsPerson;
        ProviderStatus = providerStatus;
        ResumeTo = resumeTo;
    }

    public ExternalSystem System { get; }

    /// <summary>Acceptance-scoped: <c>{идентификатор задания}:{система}</c>.</summary>
    public string IdempotencyKey { get; }

    /// <summary>
    /// For «1С» this is the whole document, exactly as the agent fills the not-loading ЭСФ —
    /// assigned by the portal in agent order 2.1, because the agent
    /// has no other source for the card's fields. <see langword="null"/> — the
    /// order has not named this step yet.
    /// </summary>
    public string? Payload { get; }
    public ExternalStepStatus Status { get; private set; }

    /// <summary>Derived from the attempt history — the live sender mixed up attempts per step.</summary>
    public int Attempts => _history.Count;
    public string? LastError { get; private set; }

    /// <summary>What the other system returned: 1С's <c>Ref_Key</c>.</summary>
    public string? ExternalReference { get; private set; }

    /// <summary>Why the step was left out — contract numbers with the person's note attached.</summary>
    public string? SkipReason { get; private set; }

    public IReadOnlyList<StepAttempt> History => _history;

    /// <summary>The failure is transient: another attempt may be made no earlier than this instant.</summary>
    public DateTimeOffset? NotBefore { get; private set; }

    /// <summary>An uncertain step whose lookup could not be read: a person has to look at it.</summary>
    public bool AwaitsPerson { get; private set; }

    /// <summary>1С's own status of the document, observed after submit.</summary>
    public string? ProviderStatus { get; private set; }

    /// <summary>The status a refused read returns to once it is retried.</summary>
    public ExternalStepStatus? ResumeTo { get; private set; }

    /// <summary>Reading the other side was refused: the step is (or may be) there, waiting for credentials.</summary>
    public bool ReadRefused => ResumeTo is not null;

    /// <summary>
    /// A pending, failed or waiting-for-signature step is run again by the agent.
    /// </summary>
    public bool NeedsRun => Status is ExternalStepStatus.Pending or ExternalStepStatus.Failed
                                   or ExternalStepStatus.WaitingForSignature;

    /// <summary>
    /// Uses the finish time if the last attempt ended, otherwise its start time, so a running
    /// attempt reports when it began.
    /// </summary>
    public DateTimeOffset? LastAttemptAt => _history.Count == 0
        ? null
        : _history[^1].FinishedAt ?? _history[^1].StartedAt;

    /// <summary>
    /// NeedsRun limits starts to Pending, Failed and WaitingForSignature; every other state throws
    /// step.not_runnable.
    /// </summary>
    internal void Start(DateTimeOffset at)
    {
        if (!NeedsRun)
            throw new DomainException("step.not_runnable", $"{System} step is {Status} and cannot be run.");
        // An attempt that ended waiting for a signature is replaced by the new one, not kept beside it.
        if (_history.Count > 0 && _history[^1].Outcome == ExternalStepStatus.WaitingForSignature)
            _history.RemoveAt(_history.Count - 1);
        Status = ExternalStepStatus.Running;
        // Cleared on start, so a backoff set by Fail never applies to the next attempt.
        NotBefore = null;
        // Attempt numbers are one-based and follow the list length, so they stay consecutive only
        // because entries are never removed from the middle.
        _history.Add(new StepAttempt(_history.Count + 1, at, null, ExternalStepStatus.Running, null, null));
    }

    internal void Succeed(string? externalReference, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.Succeeded;
        ExternalReference = externalReference;
        LastError = null;
        // Writing the last entry assumes Start added it; EnsureRunning guarantees Status is
        // Running, but a step rebuilt as Running with an empty history would throw here.
        _history[^1] = _history[^1] with
        {
            FinishedAt = at,
            Outcome = Status,
            ExternalReference = externalReference,
        };
    }

    internal void Fail(string error, DateTimeOffset at, DateTimeOffset? notBefore = null)
    {
        EnsureRunning();
        Status = ExternalStepStatus.Failed;
        LastError = error;
        // Overwritten even when null, so a failure without a backoff wipes any earlier one.
        NotBefore = notBefore;
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = Status, Error = error };
    }

    /// <summary>
    /// Refused by the external system itself, not transiently: its validation and the
    /// like. Retrying sends the same payload and gets the same answer — the view must tell a
    /// person to fix it, not to "try again".
    /// </summary>
    internal void Reject(string error, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.Rejected;
        LastError = error;
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = Status, Error = error };
    }

    internal void Submit(string? externalReference, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.Submitted;
        ExternalReference = externalReference;
        LastError = null;
        // Cleared because an earlier 1С status belongs to a previous submission, not this one.
        ProviderStatus = null;
        _history[^1] = _history[^1] with
        {
            FinishedAt = at,
            Outcome = Status,
            ExternalReference = externalReference,
        };
    }

    /// <summary>
    /// The step waits for a signature; the next run sends it again.
    /// </summary>
    internal void WaitForSignature(string error, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.WaitingForSignature;
        LastError = error;
        _history[^1] = _history[^1] with
        {
            FinishedAt = at,
            Outcome = Status,
            Error = error,
        };
    }

    /// <summary>Как и у подписи — свой путь после отказа: кормить наблюдателя человеческим текстом нельзя.</summary>
    internal void RequireAuth(string error, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.AuthRequired;
        LastError = error;
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = Status, Error = error };
    }

    /// <summary>По своему пути: наблюдатель не знает кода <c>Forbidden</c>, только читает текст ошибки шага.</summary>
    internal void Forbid(string error, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.Forbidden;
        LastError = error;
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = Status, Error = error };
    }

    /// <summary>По своему пути же — код дефекта не должен ждать сотрудника: ключа с сервера не будет.</summary>
    internal void InvalidCredential(string error, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.CredentialInvalid;
        LastError = error;
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = Status, Error = error };
    }

    /// <summary>
    /// The agent saw state it cannot use and named a command; the step refuses in the command's place.
    /// It returns to the status it had when it is retried. Any other refusal is rejected, and so is
    /// a step that is neither submitted nor uncertain.
    /// </summary>
    internal void RefuseRead(ExternalStepStatus refusal, string error)
    {
        // Only credential-type refusals are accepted, so a refused read can always be cleared by
        // Retry, which accepts exactly these states.
        if (refusal is not (ExternalStepStatus.AuthRequired or ExternalStepStatus.Forbidden or ExternalStepStatus.CredentialInvalid))
            throw new DomainException(
                "step.invalid_outcome",
                $"A refused read waits as AUTH_REQUIRED, FORBIDDEN or CREDENTIAL_INVALID, not {refusal}.");
        if (Status is not (ExternalStepStatus.Submitted or ExternalStepStatus.Uncertain))
            throw new DomainException(
                "step.wrong_state",
                $"{System} step is {Status}; only a submitted or uncertain step is read.");

        // Remembers Submitted or Uncertain; no history entry is touched, because the read was not
        // a new attempt.
        ResumeTo = Status;
        Status = refusal;
        LastError = error;
    }

    /// <summary>
    /// «Заменить ключ и повторить» belongs to the reader command («возобновить
    /// прочитку»), not to the update command. Sending the update under it was the defect this
    /// closes.
    /// </summary>
    public bool NeedsCredentials => Status is ExternalStepStatus.AuthRequired
                                           or ExternalStepStatus.Forbidden
                                           or ExternalStepStatus.CredentialInvalid;

    /// <summary>
    /// «Результат не получен»: 1С took none in, or the call timed out — either way the agent
    /// cannot say that the document is not there. It is not «Не удалось отправить» either: a
    /// resend there is one decision away, and this needs a look first.
    /// </summary>
    internal void MarkUncertain(string error, DateTimeOffset at)
    {
        EnsureRunning();
        Status = ExternalStepStatus.Uncertain;
        LastError = error;
        // Reset on each new uncertainty, so a person flag left over from an earlier lookup does
        // not carry over.
        AwaitsPerson = false;
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = Status, Error = error };
    }

    /// <summary>
    /// The step asked whether the document is there and it is. It becomes Submitted:
    /// the call happened but 1С's verdict on the document is not known yet.
    /// </summary>
    internal void Found(string externalReference, DateTimeOffset at)
    {
        Ensure(ExternalStepStatus.Uncertain);
        Status = ExternalStepStatus.Submitted;
        ExternalReference = externalReference;
        LastError = null;
        AwaitsPerson = false;
        ProviderStatus = null;
        // Sets Outcome, so the journal does not count it as unsettled: it said
        // Submitted «Результат неизвестен» forever.
        _history[^1] = _history[^1] with
        {
            FinishedAt = at,
            Outcome = Status,
            ExternalReference = externalReference,
        };
    }

    /// <summary>The document was not found — only now is the step pending again.</summary>
    internal void NotFound(string note)
    {
        Ensure(ExternalStepStatus.Uncertain);
        // History is left alone; the next Start adds a new attempt after the uncertain one.
        Status = ExternalStepStatus.Pending;
        LastError = note;
        AwaitsPerson = false;
    }

    /// <summary>
    /// The Agent asked 1С about the document and got no answer about it — the lookup itself
    /// could not be read. A tablet with lost connectivity asks «информация не получена» this
    /// way. It is not a verdict on the document, and it must not be the same step's verdict on
    /// the whole acceptance: one step's failure never belongs to the whole of
    /// them. The step stays uncertain and waits for a person.
    /// </summary>
    internal void LookupInconclusive(string note)
    {
        Ensure(ExternalStepStatus.Uncertain);
        // Status stays Uncertain, so the operation as a whole keeps reporting Running.
        AwaitsPerson = true;
        LastError = note;
    }

    /// <summary>
    /// 1С's own status of the document. Core rule: it reflects state, it does not move the
    /// operation's verdict.
    /// </summary>
    internal void Observe(string providerStatus)
    {
        Ensure(ExternalStepStatus.Submitted);
        ProviderStatus = providerStatus;
    }

    /// <summary>
    /// One step falling out. Allowed only for a step that still needs a run or new credentials —
    /// a resend is pointless once the document is posted; resending it would create a second one.
    /// A document that is there and unknown is «Submitted», and it cannot be withdrawn: the
    /// object exists at the other side.
    /// </summary>
    internal void Withdraw(string reason)
    {
        // Guard the covenant of FORBIDDEN_MEANING_READ: reading the other side has declared it
        // cannot be withdrawn once the agent knows it is, or may be, at that side.
        if (ReadRefused)
            throw new DomainException(
                "step.not_withdrawable",
                $"{System} step is (or may be) at the other side; only reading it was refused — it cannot be withdrawn.");

        // Only a step that is not in flight may be withdrawn.
        if (!NeedsRun && !NeedsCredentials)
            throw new DomainException(
                "step.not_withdrawable",
                $"{System} step is {Status}; only a step that is not in flight can be withdrawn.");
        // NotBefore is cleared, but LastError and History are kept, so the reason for the last
        // failure stays visible after withdrawal.
        Status = ExternalStepStatus.Skipped;
        SkipReason = reason;
        NotBefore = null;
    }

    internal void Settle(
        ExternalStepStatus outcome, string? error, DateTimeOffset at, string? providerStatus = null)
    {
        Ensure(ExternalStepStatus.Submitted);
        if (outcome is not (ExternalStepStatus.Succeeded or ExternalStepStatus.Failed or ExternalStepStatus.Rejected))
            throw new DomainException(
                "step.invalid_outcome", $"A submitted step settles as succeeded, rejected or failed, not {outcome}.");

        Status = outcome;
        // The error is dropped for Succeeded, so a caller passing one with success leaves no stale
        // error behind.
        LastError = outcome == ExternalStepStatus.Succeeded ? null : error;
        // null — 1С said nothing about it, the earlier status stays.
        ProviderStatus = providerStatus ?? ProviderStatus;
        // Rewrites the attempt Submit already closed, so the settled outcome replaces Submitted in
        // the journal without adding an attempt.
        _history[^1] = _history[^1] with { FinishedAt = at, Outcome = outcome, Error = LastError };
    }

    internal void Retry()
    {
        // Rejected is retryable even though NeedsRun excludes it; after Retry it is Pending and
        // can be started again with the same payload.
        if (Status is not (ExternalStepStatus.Failed or ExternalStepStatus.Rejected
                           or ExternalStepStatus.WaitingForSignature
                           or ExternalStepStatus.AuthRequired or ExternalStepStatus.Forbidden
                           or ExternalStepStatus.CredentialInvalid))
            throw new DomainException("step.not_retryable", $"{System} step is {Status}; only failed, rejected or waiting steps can be retried.");
        // A read refused by its status returns to the command it refused, not to Pending.
        if (ResumeTo is { } back)
        {
            // NotBefore is not cleared on this path; the step goes back to Submitted or Uncertain
            // rather than to a runnable state.
            Status = back;
            ResumeTo = null;
            LastError = null;
        }
        else
        {
            Status = ExternalStepStatus.Pending;
            NotBefore = null;
        }
        // _history keeps the failed attempt: attempt numbers stay unique.
    }

    /// <summary>
    /// An in-flight step that the agent lost track of: the fate is unknown — either the
    /// external call landed or it did not. Failed, so a retry is
    /// one decision away; the text says what to do first.
    /// </summary>
    internal void Interrupted(DateTimeOffset at)
        => Fail("Прервано: Агент остановился во время отправки", at);

    /// <summary>
    /// Unlike Withdraw, this leaves LastError and NotBefore as they were.
    /// </summary>
    internal void Skip(string reason)
    {
        if (Status != ExternalStepStatus.Pending)
            throw new DomainException("step.not_skippable", $"Only a pending step can be skipped ({System} is {Status}).");
        Status = ExternalStepStatus.Skipped;
        SkipReason = reason;
    }

    private void EnsureRunning()
    {
        if (Status != ExternalStepStatus.Running)
            throw new DomainException("step.not_running", $"{System} step is not running.");
    }

    private void Ensure(ExternalStepStatus expected)
    {
        if (Status != expected)
            throw new DomainException("step.wrong_state", $"{System} step is {Status}, not {expected}.");
    }
}
