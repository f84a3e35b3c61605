using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Etrn;

/// <summary>One particular ЭТрН waybill.</summary>
public sealed class EtrnDocument
{
    private readonly List<EtrnTitle> _titles;
    private readonly List<EtrnEvent> _events;
    private readonly HashSet<EtrnRole> _ourRoles;

    private EtrnDocument(Guid id, EtrnDraft draft, string draftSha256, IEnumerable<EtrnRole> ourRoles, string provider,
        DateTimeOffset createdAt, List<EtrnTitle> titles, List<EtrnEvent> events)
    {
        Id = id;
        Draft = draft;
        DraftSha256 = draftSha256;
        _ourRoles = ourRoles.ToHashSet();
        Provider = provider;
        CreatedAt = createdAt;
        UpdatedAt = createdAt;
        _titles = titles;
        _events = events;
    }

    public Guid Id { get; }

    /// <summary>What was declared: what the supplier shipped.</summary>
    public EtrnDraft Draft { get; }

    public string DraftSha256 { get; }

    public Guid ShipmentId => Draft.ShipmentId;

    public int StopSequence => Draft.StopSequence;

    /// <summary>The waybill number.</summary>
    public string Number => Draft.Number;

    /// <summary>The group it is filed in: a whole shipment for a point, one stop for part of a delivery.</summary>
    public string GroupKey => Draft.EffectiveGroupKey;

    /// <summary>The stops it covers: every stop of the shipment for a point, the one named stop for part.</summary>
    public IReadOnlyList<int> Stops => Draft.Stops;

    /// <summary>Whose waybill СкладСкан watches: its own, or one the counterparty sent for confirmation.</summary>
    public EtrnDirection Direction { get; private set; }

    /// <summary>The receipt (ScanTask) the counterparty's waybill was matched with.</summary>
    public Guid? ReceiptTaskId { get; private set; }

    /// <summary>The consignment number the ЭТрН information system puts on the title, once registered.</summary>
    public string? WaybillUid { get; private set; }

    /// <summary>The roles us: a supplier sends the title as shipper, a point accepts it as consignee.</summary>
    public IReadOnlyCollection<EtrnRole> OurRoles => _ourRoles;

    /// <summary>The operator the document goes to; fixed once the document exists there.</summary>
    public string? Provider { get; private set; }

    /// <summary>The id the operator gave the document; needed to follow the titles and to annul it.</summary>
    public string? ProviderDocumentId { get; private set; }

    public EtrnDocumentStage Stage { get; private set; }

    public DateTimeOffset CreatedAt { get; }

    public DateTimeOffset UpdatedAt { get; private set; }

    public string? CancelReason { get; private set; }

    /// <summary>Optimistic concurrency counter; set by the store.</summary>
    public int Version { get; private set; }

    /// <summary>The titles, in the chain order.</summary>
    public IReadOnlyList<EtrnTitle> Titles => _titles;

    /// <summary>The history, by seq.</summary>
    public IReadOnlyList<EtrnEvent> Events => _events;

    /// <summary>
    /// Throws if a kind appears more than once; EnsureNext keeps that from happening.
    /// </summary>
    public EtrnTitle? Title(EtrnTitleKind kind) => _titles.SingleOrDefault(t => t.Kind == kind);

    /// <summary>Whether СкладСкан is to sign this title — not the counterparty.</summary>
    public bool Holds(EtrnRole role) => _ourRoles.Contains(role);

    /// <summary>Whether anything was sent at all — then cancelling is superfluous.</summary>
    public bool NothingSent => ProviderDocumentId is null && _titles.All(t => t is { SubmittedAt: null, Attempts: 0 });

    /// <summary>Whether the document wants the scheduler: a title to sign, send or follow, or a document to check.</summary>
    public bool IsDue(DateTimeOffset now)
    {
        // A title that still has a send, poll or lookup pending makes the document due regardless
        // of its stage or NextCheckAt.
        var due = _titles.Any(t => t.NeedsSend(now) || t.NeedsPoll(now) || t.NeedsLookup(now));
        // Otherwise the document itself is checked only while it exists at the operator and is
        // either mid-chain (after Draft, up to ReceivedByConsignee) or waiting on a cancellation; a
        // null NextCheckAt counts as due at once.
        if (!due)
            due = Stage is > EtrnDocumentStage.Draft and <= EtrnDocumentStage.ReceivedByConsignee
                      or EtrnDocumentStage.CancelRequested
                  && ProviderDocumentId is not null
                  && (NextCheckAt ?? DateTimeOffset.MinValue) <= now;
        return due;
    }

    public DateTimeOffset? NextCheckAt { get; private set; }

    /// <summary>The document for a title СкладСкан signs and sends as one of its roles.</summary>
    public static EtrnDocument Create(Guid id, EtrnDraft draft, IEnumerable<EtrnRole> ourRoles,
        string provider, string actor, DateTimeOffset at)
    {
        // Duplicate roles collapse, and an empty set is refused before anything is recorded.
        var roles = ourRoles.ToHashSet();
        if (roles.Count == 0)
            throw new DomainException("etrn.no_roles", "СкладСкан must hold at least one role (shipper, carrier or consignee) for a waybill.");

        var document = new EtrnDocument(id, draft, draft.ContentSha256, roles, provider, at, [], []);
        document.Record(at, EtrnEventKind.Created, null, actor, $"{draft.Number}: {draft.Consignee.Name}, {draft.Cargo.Count} строк, роли {string.Join(", ", roles.OrderBy(r => r))}");
        return document;
    }

    /// <summary>The counterparty's waybill, as the operator said it is — matched with a receipt by its number.</summary>
    public static EtrnDocument CreateIncoming(Guid id, EtrnDraft draft, string provider, string providerDocumentId, string actor, DateTimeOffset at)
    {
        // An incoming waybill is known only through the operator, so its id is required; we act
        // only as consignee on it.
        if (string.IsNullOrWhiteSpace(providerDocumentId))
            throw new DomainException("etrn.provider_id_required", "An incoming waybill needs the operator's document id.");

        var document = new EtrnDocument(id, draft, draft.ContentSha256, [EtrnRole.Consignee], provider, at, [], [])
        {
            Direction = EtrnDirection.Incoming,
            ProviderDocumentId = providerDocumentId
        };
        document.Record(at, EtrnEventKind.Created, null, actor,
            $"входящая {draft.Number} от «{draft.Shipper.Name}» (ИНН {draft.Shipper.Inn ?? "-"}), документ оператора {providerDocumentId}");
        return document;
    }

    /// <summary>Confirmed against the receipt the counterparty's waybill was matched with.</summary>
    public void LinkReceipt(Guid taskId, string actor, DateTimeOffset at)
    {
        if (Direction != EtrnDirection.Incoming)
            throw new DomainException("etrn.not_incoming", $"{Number} is our own waybill; only an incoming one is linked to a receipt.");
        // Linking to the same receipt again does nothing; another receipt is refused.
        if (ReceiptTaskId == taskId) return;
        if (ReceiptTaskId is not null)
            throw new DomainException("etrn.receipt_linked", $"{Number} is already linked to receipt {ReceiptTaskId}.");

        ReceiptTaskId = taskId;
        Record(at, EtrnEventKind.LinkedToReceipt, null, actor, $"приёмка {taskId}");
    }

    /// <summary>The consignment number the operator put on the waybill once registered.</summary>
    public void RegisterWaybillUid(string uid, DateTimeOffset at)
    {
        // Blank values and the UID already held, compared after trimming, are ignored; a different
        // UID is a conflict.
        if (string.IsNullOrWhiteSpace(uid) || uid.Trim() == WaybillUid) return;
        if (WaybillUid is not null)
            throw new DomainException("etrn.uid_conflict", $"{Number} already has УИД {WaybillUid}; the operator reports {uid}.");

        WaybillUid = uid.Trim();
        Record(at, EtrnEventKind.WaybillRegistered, null, Provider!, WaybillUid);
    }

    /// <summary>Signs and stores a title СкладСкан itself signs.</summary>
    public EtrnTitle PrepareTitle(EtrnTitleKind kind, string fileName, byte[] xml, string actor, DateTimeOffset at)
    {
        EnsureOpen();
        var role = EtrnStateMachine.RoleOf(kind);
        // Only a title whose signing role we hold can be prepared by us.
        if (!Holds(role))
            throw new DomainException("etrn.role_not_ours",
                $"Title {kind} is signed by the {role}; СкладСкан does not act as {role} for {Number}.");
        EnsureNext(kind);
        // Checked after the chain order, so an out-of-order call reports that first.
        if (xml.Length == 0) throw new DomainException("etrn.title_empty", "Empty title XML.");

        var title = new EtrnTitle(kind, EtrnTitleOrigin.Ours, fileName, xml, at);
        _titles.Add(title);
        Record(at, EtrnEventKind.TitlePrepared, kind, actor, $"{fileName}, SHA-256 {title.XmlSha256}");
        return title;
    }

    /// <summary>Wants our title sent to the operator: the chain's next title is drafted.</summary>
    public void RequestSubmit(EtrnTitleKind kind, string provider, string actor, DateTimeOffset at)
    {
        // A refused document may be resubmitted; a cancelled, completed or cancellation-pending
        // one may not.
        EnsureOpen(allowRefused: true);
        var title = Own(kind);
        // Once the operator has the document, a different operator name is refused; the comparison
        // ignores case, so only a changed name counts.
        if (ProviderDocumentId is not null && !provider.Equals(Provider, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("etrn.provider_fixed",
                $"{Number} already exists at operator '{Provider}'.");

        Provider = provider;
        title.Queue();
        // Resubmitting after a rejection moves the stage back to where it stood before this title,
        // so the chain can go on from there.
        if (Stage == EtrnDocumentStage.Refused)
            Stage = StageBefore(kind);
        Record(at, EtrnEventKind.SubmitRequested, kind, actor, $"оператор {provider}");
    }

    public void WaitingForSignature(EtrnTitleKind kind, string reason, DateTimeOffset at, DateTimeOffset retryAt)
    {
        var title = Own(kind);
        // The event is written only on entering WaitingForSignature; later retries just move the
        // time.
        var changed = title.Status != EtrnTitleStatus.WaitingForSignature;
        title.WaitForSignature(reason, retryAt);
        if (changed) Record(at, EtrnEventKind.WaitingForSignature, kind, "signer", reason);
        Touch(at);
    }

    public void Signed(EtrnTitleKind kind, byte[] signature, string thumbprint, DateTimeOffset at)
    {
        var title = Own(kind);
        title.Sign(signature, thumbprint, at);
        Record(at, EtrnEventKind.Signed, kind, "signer", $"сертификат {thumbprint}, подпись SHA-256 {title.SignatureSha256}");
    }

    public void AssignProviderDocument(string providerDocumentId, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(providerDocumentId))
            throw new DomainException("etrn.provider_id_required", "The operator returned no document id.");
        // Assigning the same id again does nothing new; a different id is refused.
        if (ProviderDocumentId is not null && ProviderDocumentId != providerDocumentId)
            throw new DomainException("etrn.provider_id_conflict", $"{Number} is already {ProviderDocumentId} at the operator.");
        ProviderDocumentId = providerDocumentId;
        Touch(at);
    }

    public void Uncertain(EtrnTitleKind kind, string reason, DateTimeOffset at, DateTimeOffset? lookupAt)
    {
        var title = Own(kind);
        // The last argument is true only on entry to Uncertain, so staying there does not count
        // another attempt.
        title.BecomeUncertain(reason, lookupAt, title.Status != EtrnTitleStatus.Uncertain);
        Record(at, EtrnEventKind.Uncertain, kind, Provider!, reason);
    }

    /// <summary>Enough to follow the title is in front of us — by its own reply or by the operator.</summary>
    public void FoundAtOperator(EtrnTitleKind kind, string? providerDocumentId, string? providerTitleId,
        string actor, DateTimeOffset at, DateTimeOffset pollAt)
    {
        var title = Own(kind);
        if (title.Status != EtrnTitleStatus.Uncertain)
            throw new DomainException("etrn.illegal_transition", $"Title {kind} of {Number} is {title.Status}, not uncertain.");

        // A document id given here must agree with any id already held; a conflicting one throws
        // from AssignProviderDocument.
        if (providerDocumentId is not null)
            AssignProviderDocument(providerDocumentId, at);
        // Without a document id the title cannot be followed, so it stays Uncertain.
        if (ProviderDocumentId is null)
            throw new DomainException("etrn.provider_id_required",
                $"{Number}: the operator's document id is needed to follow the title.");

        // The final false marks this as found again rather than a fresh send, unlike Submitted.
        title.Submit(providerTitleId, at, pollAt, false);
        // The event kind depends on who answered: the operator itself, or some other lookup.
        Record(at, actor == Provider ? EtrnEventKind.LookupFound : EtrnEventKind.UncertainResolved, kind,
            actor, $"найден у оператора: документ {ProviderDocumentId}" + (providerTitleId is null ? "" : $", титул {providerTitleId}"));
    }

    /// <summary>Says for sure: the operator has no trace of the title.</summary>
    public void AbsentAtOperator(EtrnTitleKind kind, string actor, DateTimeOffset at, DateTimeOffset retryAt)
    {
        var title = Own(kind);
        if (title.Status != EtrnTitleStatus.Uncertain)
            throw new DomainException("etrn.illegal_transition", $"Title {kind} of {Number} is {title.Status}, not uncertain.");

        // The operator never got it, so the same signed bytes are resent; the title is not signed
        // again.
        title.FailRetryable("Оператор не получал титул: повтор теми же байтами.", retryAt, countAttempt: false);
        Record(at, actor == Provider ? EtrnEventKind.LookupAbsent : EtrnEventKind.UncertainResolved, kind,
            actor, "у оператора нет: повтор с теми же байтами и подписью");
    }

    public void LookupInconclusive(EtrnTitleKind kind, string reason, DateTimeOffset at, DateTimeOffset? nextLookupAt)
    {
        var title = Own(kind);
        if (title.Status != EtrnTitleStatus.Uncertain)
            throw new DomainException("etrn.illegal_transition", $"Title {kind} of {Number} is {title.Status}, not uncertain.");

        title.BecomeUncertain(reason, nextLookupAt, countAttempt: false);
        // An event is written only when no further lookup is scheduled; a retried lookup only
        // changes the title's times.
        if (nextLookupAt is null)
            Record(at, EtrnEventKind.LookupInconclusive, kind, Provider!, reason);
        Touch(at);
    }

    public void Submitted(EtrnTitleKind kind, string? providerTitleId, DateTimeOffset at, DateTimeOffset pollAt)
    {
        var title = Own(kind);
        // A title must carry its signature before it is marked as sent.
        if (title.Signature is null)
            throw new DomainException("etrn.title_unsigned", $"Title {kind} cannot be submitted unsigned.");

        title.Submit(providerTitleId, at, pollAt, true);
        Record(at, EtrnEventKind.Submitted, kind, Provider!, $"документ {ProviderDocumentId}" + (providerTitleId is null ? "" : $", титул {providerTitleId}"));
    }

    public void Processing(EtrnTitleKind kind, string providerStatus, DateTimeOffset at, DateTimeOffset pollAt)
    {
        var title = Own(kind);
        // Same rule: only the first Processing status writes an event, later polls just
        // reschedule.
        var changed = title.Status != EtrnTitleStatus.Processing;
        title.Processing(providerStatus, pollAt);
        if (changed) Record(at, EtrnEventKind.Processing, kind, Provider!, providerStatus);
        Touch(at);
    }

    public void PollLater(EtrnTitleKind kind, DateTimeOffset at, DateTimeOffset pollAt)
    {
        Own(kind).PollAgainAt(pollAt);
        Touch(at);
    }

    public void Succeeded(EtrnTitleKind kind, string? providerStatus, DateTimeOffset at)
    {
        Own(kind).Succeed(providerStatus, at);
        Stage = EtrnStateMachine.StageAfter(kind);
        // Cleared so the next document check is not held back by an old schedule.
        NextCheckAt = null;
        Record(at, EtrnEventKind.Succeeded, kind, Provider!, providerStatus);
    }

    public void Rejected(EtrnTitleKind kind, string reason, string? providerStatus, DateTimeOffset at)
    {
        Own(kind).Reject(reason, providerStatus, at);
        Stage = EtrnDocumentStage.Refused;
        Record(at, EtrnEventKind.Rejected, kind, Provider!, reason);
    }

    public void AuthRequired(EtrnTitleKind kind, string error, DateTimeOffset at, bool afterSend)
    {
        var title = Own(kind);
        // Likewise only the first AuthRequired is recorded.
        var changed = title.Status != EtrnTitleStatus.AuthRequired;
        title.RequireAuth(error, afterSend);
        if (changed) Record(at, EtrnEventKind.AuthRequired, kind, Provider!, $"Нужен вход: {error}");
        Touch(at);
    }

    public void FailedRetryable(EtrnTitleKind kind, string error, DateTimeOffset at, DateTimeOffset retryAt, bool afterSend)
    {
        Own(kind).FailRetryable(error, retryAt, afterSend);
        Record(at, EtrnEventKind.FailedRetryable, kind, Provider!, $"{error}; повтор после {retryAt:u}");
    }

    /// <summary>
    /// The counterparty's title came through the operator — the chain moves on against the counterparty, and its file is kept.
    /// </summary>
    public void CounterpartyTitleSigned(EtrnTitleKind kind, string? providerTitleId, string providerStatus, DateTimeOffset at,
        EtrnTitleFileContent? file = null)
    {
        // A counterparty title may still arrive while our cancellation request is pending, but not
        // after a refusal.
        EnsureOpen(allowRefused: false, allowCancelRequested: true);
        var existing = Title(kind);
        if (existing is not null)
        {
            // A title seen again, or one of ours that already succeeded, is taken as a repeat
            // report: at most its file is attached, and Touch runs only if AttachFile says it
            // changed.
            if (existing.Origin == EtrnTitleOrigin.Counterparty || existing.Status == EtrnTitleStatus.Succeeded)
            {
                if (file is not null && existing.AttachFile(file.FileName, file.Xml, file.Signature)) Touch(at);
                return;
            }
            // Our own title that has not succeeded cannot be replaced by the counterparty's.
            throw new DomainException("etrn.title_conflict", $"Title {kind} of {Number} is ours and is {existing.Status}.");
        }

        // The counterparty's title must also follow an accepted previous title in the chain.
        EnsureNext(kind);
        var title = new EtrnTitle(kind, EtrnTitleOrigin.Counterparty, null, null, at);
        if (file is not null)
            title.AttachFile(file.FileName, file.Xml, file.Signature);
        _titles.Add(title);
        // The stage moves past this title right away, since the operator has already reported it
        // signed; a pending cancellation keeps its stage until the operator answers it.
        if (Stage != EtrnDocumentStage.CancelRequested)
            Stage = EtrnStateMachine.StageAfter(kind);
        NextCheckAt = null;
        Record(at, EtrnEventKind.CounterpartyTitle, kind, EtrnStateMachine.RoleOf(kind).ToString(),
            providerStatus + (providerTitleId is null ? "" : $" ({providerTitleId})"));
    }

    /// <summary>
    /// A correction to a signed title, kept as an event: no title changes, so the chain does not stop.
    /// </summary>
    public void RecordCorrection(EtrnTitleKind kind, EtrnRole by, string text, DateTimeOffset at)
    {
        // Only a succeeded title can be corrected; nothing about the title changes, only an event
        // is added.
        var title = Title(kind);
        if (title is null || title.Status != EtrnTitleStatus.Succeeded)
            throw new DomainException("etrn.correction_needs_title", $"A correction refers to a signed title; {kind} of {Number} is not signed.");
        if (string.IsNullOrWhiteSpace(text))
            throw new DomainException("etrn.correction_text_required", "A correction needs its text.");

        Record(at, EtrnEventKind.Correction, kind, by.ToString(), text.Trim());
    }

    public void CheckLater(DateTimeOffset at, DateTimeOffset nextCheckAt)
    {
        NextCheckAt = nextCheckAt;
        Touch(at);
    }

    /// <summary>
    /// Asks for the waybill to be annulled. Returns whether anything was sent to the operator: nothing — the stage moves at once,
    /// because an annulment title about a waybill the operator never received is meaningless.
    /// </summary>
    public bool RequestCancel(string reason, string actor, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("etrn.cancel_reason_required", "Cancelling a waybill needs a reason.");
        if (Stage is EtrnDocumentStage.Cancelled or EtrnDocumentStage.CancelRequested)
            throw new DomainException("etrn.already_cancelled", $"{Number} is already {Stage}.");
        // Once the carrier has accepted, one-sided cancellation is refused at every later stage
        // too.
        if (Stage is EtrnDocumentStage.AcceptedByCarrier or EtrnDocumentStage.ReceivedByConsignee or EtrnDocumentStage.Completed)
            throw new DomainException("etrn.cancel_after_acceptance",
                $"{Number}: the carrier has accepted the cargo; the waybill can only be corrected or annulled by agreement of all signers.");
        // Cancelling is blocked while the operator may still answer for a title, or while it is
        // unknown whether it got one, since the answer could contradict the cancellation.
        if (_titles.Any(t => t.Status is EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing))
            throw new DomainException("etrn.cancel_in_flight", $"{Number}: a title is being processed by the operator; wait for its answer.");
        if (_titles.Any(t => t.Status == EtrnTitleStatus.Uncertain))
            throw new DomainException("etrn.cancel_uncertain", $"{Number}: it is not known whether the operator got a title; resolve that first.");

        CancelReason = reason.Trim();
        // Nothing reached the operator, so the cancellation finishes locally and returns false; no
        // annulment is sent.
        if (ProviderDocumentId is null)
        {
            Stage = EtrnDocumentStage.Cancelled;
            Record(at, EtrnEventKind.Cancelled, null, actor, $"локально (ничего не отправлено): {CancelReason}");
            return false;
        }

        Stage = EtrnDocumentStage.CancelRequested;
        // Cleared so IsDue picks the document up at once to follow the cancellation.
        NextCheckAt = null;
        Record(at, EtrnEventKind.CancelRequested, null, actor, CancelReason);
        return true;
    }

    public void CancelConfirmed(DateTimeOffset at, string? providerStatus)
    {
        if (Stage != EtrnDocumentStage.CancelRequested)
            throw new DomainException("etrn.illegal_transition", $"{Number} is {Stage}; only a requested cancellation can be confirmed.");
        Stage = EtrnDocumentStage.Cancelled;
        Record(at, EtrnEventKind.Cancelled, null, Provider!, providerStatus);
    }

    public void CancelledAtOperator(DateTimeOffset at, string? providerStatus)
    {
        // Repeated reports of the same annulment record no further event.
        if (Stage == EtrnDocumentStage.Cancelled) return;
        Stage = EtrnDocumentStage.Cancelled;
        Record(at, EtrnEventKind.Cancelled, null, Provider!, $"аннулирован у оператора: {providerStatus}");
    }

    /// <summary>The operator keeps the waybill: back to the state it had before the cancellation — signing the next title is still possible.</summary>
    public void CancelRefused(DateTimeOffset at, string? reason)
    {
        if (Stage != EtrnDocumentStage.CancelRequested)
            throw new DomainException("etrn.illegal_transition", $"{Number} is {Stage}; no cancellation was requested.");
        // The stage is recomputed from the furthest title that succeeded, not restored from a
        // saved value; with no succeeded title it falls back to Draft.
        Stage = _titles.Where(t => t.Status == EtrnTitleStatus.Succeeded)
                       .Select(t => EtrnStateMachine.StageAfter(t.Kind))
                       .DefaultIfEmpty(EtrnDocumentStage.Draft)
                       .Max();
        Record(at, EtrnEventKind.CancelRefused, null, Provider!, reason);
    }

    public void MarkPersisted(int version) => Version = version;

    public IEnumerable<EtrnEvent> EventsAfter(int storedSeq) => _events.Where(e => e.Seq > storedSeq);

    public EtrnDocumentState ToState() => new(
        Id, Draft.ToCanonicalJson(), DraftSha256, _ourRoles.OrderBy(r => r).ToList(),
        Provider, ProviderDocumentId, Stage, CreatedAt, UpdatedAt, CancelReason, NextCheckAt, Version,
        Direction, ReceiptTaskId, WaybillUid);

    /// <summary>
    /// Rebuilds a document from storage; the draft JSON is rehashed and must match the stored
    /// SHA-256 (case-insensitive hex compare) or restoring fails, so a stored draft edited outside
    /// the model is refused.
    /// </summary>
    public static EtrnDocument Restore(EtrnDocumentState s, IEnumerable<EtrnTitleState> titles, IEnumerable<EtrnEvent> events)
    {
        var draft = EtrnDraft.FromJson(s.DraftJson);
        if (!draft.ContentSha256.Equals(s.DraftSha256, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("etrn.draft_tampered", $"Stored ЭТрН draft {s.Id} does not match its SHA-256.");

        // Titles are re-sorted by kind to restore chain order, and events by Seq so Record keeps
        // numbering from the last one.
        return new EtrnDocument(
            s.Id, draft, s.DraftSha256, s.OurRoles, s.Provider, s.CreatedAt,
            titles.OrderBy(t => t.Kind).Select(EtrnTitle.Restore).ToList(),
            events.OrderBy(e => e.Seq).ToList())
        {
            ProviderDocumentId = s.ProviderDocumentId,
            Stage = s.Stage,
            UpdatedAt = s.UpdatedAt,
            CancelReason = s.CancelReason,
            NextCheckAt = s.NextCheckAt,
            Version = s.Version,
            Direction = s.Direction,
            ReceiptTaskId = s.ReceiptTaskId,
            WaybillUid = s.WaybillUid
        };
    }

    /// <summary>
    /// Status operations apply only to titles we signed; a counterparty title throws.
    /// </summary>
    private EtrnTitle Own(EtrnTitleKind kind)
    {
        var title = Title(kind) ?? throw new DomainException("etrn.title_not_found", $"{Number} has no title {kind}.");
        if (title.Origin != EtrnTitleOrigin.Ours)
            throw new DomainException("etrn.title_not_ours", $"Title {kind} of {Number} was signed by the counterparty.");
        return title;
    }

    private void EnsureNext(EtrnTitleKind kind)
    {
        // Each title kind may appear once, and every title except the first needs the one before
        // it to have succeeded.
        if (Title(kind) is not null)
            throw new DomainException("etrn.title_exists", $"{Number} already has title {kind}.");

        if (EtrnStateMachine.Previous(kind) is { } previous)
        {
            var previousStatus = Title(previous)?.Status;
            if (previousStatus != EtrnTitleStatus.Succeeded)
                throw new DomainException("etrn.illegal_transition", $"Title {kind} of {Number} needs {previous} accepted first.");
        }
    }

    private void EnsureOpen(bool allowRefused = false, bool allowCancelRequested = false)
    {
        // Cancelled and Completed always close the document; Refused and CancelRequested close it
        // unless the caller allows them.
        if (Stage == EtrnDocumentStage.Cancelled
            || Stage == EtrnDocumentStage.Refused && !allowRefused
            || Stage == EtrnDocumentStage.CancelRequested && !allowCancelRequested
            || Stage == EtrnDocumentStage.Completed)
            throw new DomainException("etrn.document_closed", $"{Number} is {Stage}.");
    }

    /// <summary>
    /// The stage the chain was at before this title: after the previous title, or Draft for the
    /// first one.
    /// </summary>
    private static EtrnDocumentStage StageBefore(EtrnTitleKind kind)
        => EtrnStateMachine.Previous(kind) is { } previous ? EtrnStateMachine.StageAfter(previous) : EtrnDocumentStage.Draft;

    private void Record(DateTimeOffset at, EtrnEventKind kind, EtrnTitleKind? title, string actor, string? detail)
    {
        // Seq starts at 1 and is always the last event's Seq plus one, so it relies on _events
        // staying in Seq order; EventsAfter uses it to pick out what the store has not yet saved.
        _events.Add(new EtrnEvent(_events.Count == 0 ? 1 : _events[^1].Seq + 1, at, kind, title, actor, detail));
        Touch(at);
    }

    private void Touch(DateTimeOffset at)
    {
        // UpdatedAt only moves forward; a call with an earlier timestamp leaves it alone.
        if (at > UpdatedAt) UpdatedAt = at;
    }
}
