/*
 * Links planned ЭТрН actions to ЭТрН documents and reports each action's state from the matching
 * title. EnsureLinkedAsync gets the action's documents through DocumentsForAsync, which creates
 * outgoing drafts when none exist. It then stores an action-to-document link for each document and
 * asks EtrnService to advance it. StateAsync reads only those stored links, turns each document
 * into a state and message through TitleStateAsync, and keeps the worst one by Severity. TitleOf
 * filters both entry points, so actions that are not ЭТрН titles are ignored.
 */
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Etrn;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Etrn;

/// <summary>
/// Мост СкладСкана к плану потока: действия плана по внешней системе ЭТрН
/// связываются с документами ЭТрН, а их состояние выводится из состояния
/// титулов. Документ заводится лениво, когда до действия доходит очередь.
/// </summary>
public sealed class EtrnPlanLinker : IEtrnActionLinker
{
    /// <summary>Внесено планировщиком автоматически (выполняет сервис).</summary>
    public const string Actor = "СкладСкан (автоматически)";

    private readonly EtrnService service;
    /// <summary>
    /// Holds the documents and the action-to-document links that StateAsync reads back.
    /// </summary>
    private readonly IEtrnRepository repository;
    private readonly IEtrnSettingsStore settings;
    /// <summary>
    /// Consulted only for IsConfigured, to tell a prepared title that cannot be sent apart from one
    /// waiting for the user.
    /// </summary>
    private readonly IEtrnOperatorAdapter adapter;

    /// <summary>Мост в ЭТрН.</summary>
    public EtrnPlanLinker(
        EtrnService service,
        IEtrnRepository repository,
        IEtrnSettingsStore settings,
        IEtrnOperatorAdapter adapter)
    {
        this.service = service;
        this.repository = repository;
        this.settings = settings;
        this.adapter = adapter;
    }

    /// <inheritdoc />
    public async Task EnsureLinkedAsync(
        StoredRegulatoryPlan plan,
        StoredPlannedAction action,
        CancellationToken ct = default)
    {
        // With no provider nothing is created or linked, so StateAsync later finds no links for
        // this action.
        if (TitleOf(action) is not { } kind || !settings.Current.HasProvider)
        {
            return; // это служебный шаг плана или провайдер не настроен
        }

        // A DomainException from creating, linking or advancing ends the loop, so documents after
        // the failing one stay unlinked in this call, while links already written remain.
        try
        {
            foreach (var doc in await DocumentsForAsync(plan, action, kind, create: true, ct))
            {
                // Linking comes before advancing, so a document whose advance throws is still
                // linked and its title state still shows.
                await repository.LinkActionAsync(action.Id, doc.Id, kind, ct);
                await service.AdvanceAsync(doc.Id, Actor, ct);
            }
        }
        catch (DomainException)
        {
            // Документ завести или продвинуть не удалось — действие остаётся
            // внешним, его состояние покажет StateAsync.
        }
    }

    /// <inheritdoc />
    public async Task<(ExternalActionState State, string? Outcome)?> StateAsync(
        StoredRegulatoryPlan plan,
        StoredPlannedAction action,
        CancellationToken ct = default)
    {
        // The provider setting is not checked here, so actions that are already linked keep
        // reporting their state.
        if (TitleOf(action) is not { } kind)
        {
            return null;
        }

        var docs = new List<EtrnDocument>();
        foreach (var id in await repository.LinkedDocumentsAsync(action.Id, ct))
        {
            // A linked id whose document FindAsync does not return is skipped rather than failing
            // the whole call.
            if (await repository.FindAsync(id, ct) is { } doc)
            {
                docs.Add(doc);
            }
        }

        // Reached when nothing is linked, or every link points to a missing document; only T3 with
        // a provider reports Pending, and any other case gives null.
        if (docs.Count == 0)
        {
            // Титул 3 — входящая ЭТрН грузоотправителя, не наша: до её прихода
            // заводить нечего, действие ждёт.
            return kind == EtrnTitleKind.T3 && settings.Current.HasProvider
                ? (ExternalActionState.Pending, "Ждёт входящую ЭТрН от грузоотправителя и её привязку к приёмке («ЭТрН» → «Входящие»).")
                : null;
        }

        // Все документы; если их несколько (накладные одной отгрузки) — худшее.
        var states = new List<(ExternalActionState State, string? Message)>();
        foreach (var doc in docs)
        {
            states.Add(await TitleStateAsync(doc, kind, ct));
        }

        // The list is non-empty because docs is non-empty, and MinBy keeps the first of equally
        // severe states; for example, Pending (6) and Rejected (0) give Rejected.
        var worst = states.MinBy(s => Severity(s.State));
        // Only messages of documents in the worst state are kept, with nulls dropped and
        // duplicates kept once; two rejected documents give "N-1: …; N-2: …".
        var messages = states
            .Where(s => s.State == worst.State)
            .Select(s => s.Message)
            .OfType<string>()
            .Distinct()
            .ToList();
        return (worst.State, messages.Count == 0 ? null : string.Join("; ", messages));
    }

    /// <summary>
    /// The checks run in order (cancellation, then a missing title, then the title status), and the
    /// first match decides.
    /// </summary>
    private async Task<(ExternalActionState State, string? Message)> TitleStateAsync(
        EtrnDocument doc,
        EtrnTitleKind kind,
        CancellationToken ct)
    {
        // NotRequired falls to rank 11 in Severity, so a cancelled document shows only when no
        // other linked document has a ranked state.
        if (doc.Stage == EtrnDocumentStage.Cancelled)
        {
            return (ExternalActionState.NotRequired, $"{doc.Number}: аннулирована");
        }

        var role = EtrnStateMachine.RoleOf(kind);
        var title = doc.Title(kind);
        // For a title not yet formed, the reason is sought in this order: missing role, T1 draft
        // gaps, a refused document, then the next title's prerequisites.
        if (title is null)
        {
            if (!doc.Holds(role))
            {
                return (ExternalActionState.NeedsConfiguration, $"{doc.Number}: в «Настройка → ЭТрН» у СкладСкана нет роли {role} — титул {kind} не формируется.");
            }

            // T1 has no previous title to wait for, so it reports the draft fields from
            // MissingForTitle1, or the signer hint when none are missing.
            if (kind == EtrnTitleKind.T1)
            {
                var missing = doc.Draft.MissingForTitle1();
                return (
                    ExternalActionState.Pending,
                    missing.Count > 0
                        ? $"{doc.Number}: для титула 1 не хватает: {string.Join(", ", missing)}"
                        : $"{doc.Number}: титул 1 ещё не сформирован (подписант в «Настройка → ЭТрН»)");
            }

            if (doc.Stage == EtrnDocumentStage.Refused)
            {
                return (ExternalActionState.Rejected, $"{doc.Number}: предыдущий титул отклонён");
            }

            var prereq = await service.NextTitleNeedsAsync(doc, ct);
            // Missing items are reported only when the service's next title is exactly this kind;
            // otherwise the action waits for the title EtrnStateMachine.Previous names.
            return prereq is { Kind: var wanted } p && wanted == kind && p.Missing.Count > 0
                ? (ExternalActionState.Pending, $"{doc.Number}: для титула {kind} не хватает: {string.Join("; ", p.Missing)}")
                : (ExternalActionState.Pending, $"{doc.Number}: ждёт титул {EtrnStateMachine.Previous(kind)}");
        }

        // Text for non-draft states: the last error takes priority over the provider status, and
        // with neither only "number: kind" remains, e.g. "N-5: T2: timeout" or "N-5: T2
        // (sent)".
        var where = $"{doc.Number}: {kind}{(title.LastError is null ? (title.ProviderStatus is null ? "" : $" ({title.ProviderStatus})") : $": {title.LastError}")}";
        // The arms are tried in order. Prepared without a configured adapter becomes
        // WaitingForProvider. FailedRetryable becomes Forbidden on a "FORBIDDEN:" prefix, or
        // CredentialInvalid when the text before the first colon passes IsCertificateInvalid. Any
        // other status falls back to Pending.
        return title.Status switch
        {
            EtrnTitleStatus.Prepared when !adapter.IsConfigured =>
                (ExternalActionState.WaitingForProvider, $"{doc.Number}: оператор ЭТрН не подключён"),
            EtrnTitleStatus.Prepared =>
                (ExternalActionState.Pending, $"{doc.Number}: титул {kind} сформирован, ждёт «Отправить»"),
            EtrnTitleStatus.Queued or EtrnTitleStatus.Signed => (ExternalActionState.Processing, where),
            EtrnTitleStatus.WaitingForSignature => (ExternalActionState.WaitingForSignature, where),
            EtrnTitleStatus.Submitted or EtrnTitleStatus.Processing => (ExternalActionState.Submitted, where),
            EtrnTitleStatus.Uncertain => (ExternalActionState.Uncertain, where),
            EtrnTitleStatus.Rejected => (ExternalActionState.Rejected, where),
            EtrnTitleStatus.Succeeded => (ExternalActionState.Succeeded, where),
            EtrnTitleStatus.AuthRequired => (ExternalActionState.AuthRequired, where),
            EtrnTitleStatus.FailedRetryable when title.LastError?.StartsWith("FORBIDDEN:", StringComparison.Ordinal) == true =>
                (ExternalActionState.Forbidden, where),
            EtrnTitleStatus.FailedRetryable
                when SignatureCodes.IsCertificateInvalid(title.LastError?.Split(':')[0]) =>
                (ExternalActionState.CredentialInvalid, where),
            EtrnTitleStatus.FailedRetryable => (ExternalActionState.FailedRetryable, where),
            _ => (ExternalActionState.Pending, where),
        };
    }

    /// <summary>
    /// Lower means worse: this order decides which state an action with several documents shows.
    /// States not listed rank 11, below Succeeded, so they are only shown when nothing else is
    /// present.
    /// </summary>
    private static int Severity(ExternalActionState s) => s switch
    {
        ExternalActionState.Rejected or ExternalActionState.Forbidden
            or ExternalActionState.CredentialInvalid or ExternalActionState.AuthRequired => 0,
        ExternalActionState.FailedRetryable => 1,
        ExternalActionState.NeedsConfiguration => 2,
        ExternalActionState.WaitingForProvider => 5,
        ExternalActionState.Pending => 6,
        ExternalActionState.Processing or ExternalActionState.WaitingForSignature
            or ExternalActionState.Uncertain => 7,
        ExternalActionState.Submitted => 8,
        ExternalActionState.Succeeded => 10,
        _ => 11,
    };

    /// <summary>
    /// For receipt tasks only incoming T3 documents are returned. For anything else, the outgoing
    /// documents of the action's stop are returned, with drafts created when allowed.
    /// </summary>
    private async Task<IReadOnlyList<EtrnDocument>> DocumentsForAsync(
        StoredRegulatoryPlan plan,
        StoredPlannedAction action,
        EtrnTitleKind kind,
        bool create,
        CancellationToken ct)
    {
        // For a TASK plan, SubjectId is used as the receipt id.
        if (plan.SubjectKind == "TASK")
        {
            // К приёмке — только титул 3, и только входящий (его заводит
            // грузоотправитель); свои титулы к приёмке не привязываются.
            return kind == EtrnTitleKind.T3
                ? await repository.ListByReceiptAsync(plan.SubjectId, ct) : Array.Empty<EtrnDocument>();
        }

        // Действие отгрузки привязано к остановке рейса кодом «stop-N».
        if (StopOf(action.Consignment) is not { } stop)
        {
            // An action without a parseable stop code gets no documents, so EnsureLinkedAsync
            // links nothing for it.
            return Array.Empty<EtrnDocument>();
        }

        // Исходящие документы с этой остановкой, кроме аннулированных.
        var opened = (await repository.ListAsync(plan.SubjectId, 500, ct: ct, direction: EtrnDirection.Outgoing))
            .Where(d => d.Stage != EtrnDocumentStage.Cancelled && d.Stops.Contains(stop))
            .ToList();

        // Своих документов ещё нет — черновики заводятся, когда до них дошла очередь.
        if (opened.Count == 0 && create && kind is EtrnTitleKind.T1 or EtrnTitleKind.T2 or EtrnTitleKind.T4)
        {
            // Drafts are created only when the stop has no open outgoing document and the kind is
            // T1, T2 or T4; T3 is never created here.
            opened = (await service.CreateDraftsAsync(plan.SubjectId, stop, null, Actor, ct, null, true)).Select(r => r.Document).ToList();
        }

        return opened;
    }

    /// <summary>
    /// Only Required actions of the ЭТрН system whose Operation names a defined EtrnTitleKind
    /// count; anything else yields null.
    /// </summary>
    private static EtrnTitleKind? TitleOf(StoredPlannedAction action)
    {
        // Enum.IsDefined is needed because Enum.TryParse also accepts numeric strings such as
        // "42", which would produce an undefined kind.
        return action.System == ExternalSystem.Etrn &&
               action.Outcome == Domain.Regulation.Planning.PlannedActionOutcome.Required &&
               Enum.TryParse<EtrnTitleKind>(action.Operation, ignoreCase: true, out var kind) &&
               Enum.IsDefined(kind)
            ? kind
            : null;
    }

    /// <summary>
    /// "stop-3" gives 3, while "stop-x" or "Stop-3" give null because the prefix check is ordinal
    /// and case-sensitive.
    /// </summary>
    private static int? StopOf(string? consignment) =>
        consignment is not null && consignment.StartsWith("stop-", StringComparison.Ordinal) &&
        int.TryParse(consignment["stop-".Length..], out var stop)
            ? stop
            : null;
}
