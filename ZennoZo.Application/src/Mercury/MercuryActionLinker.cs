/*
 * Works out a state and a readable reason for one required Mercury action in a stored regulatory
 * plan, or null when nothing applies. The plan's subject kind picks the branch. Tasks look at
 * incoming documents and their linked operations. Shipments look at the current snapshot, pending
 * withdrawals, the outgoing operation and the outbound plan, while dispositions look for an
 * inventory operation. Operation steps become states through ExternalActionStates.From, with the
 * step's last error as the reason, and when no record exists yet the configured flag decides
 * between a fallback message and null.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Связывает плановые действия Меркурия с фактическим состоянием эВСД и операций.
/// </summary>
public sealed class MercuryActionLinker : IMercuryActionLinker
{
    /// <summary>
    /// Order used to pick the worst state among several documents, with a lower index meaning
    /// worse. States missing from it, such as Succeeded, rank after all listed ones because the
    /// TASK branch maps them to 99.
    /// </summary>
    private static readonly ExternalActionState[] Severity =
    [
        ExternalActionState.Rejected,
        ExternalActionState.FailedRetryable,
        ExternalActionState.Uncertain,
        ExternalActionState.NeedsConfiguration,
        ExternalActionState.Processing,
        ExternalActionState.WaitingForProvider,
    ];

    private readonly IMercuryRepository repository;
    private readonly IOperationRepository operations;
    private readonly IMercurySettingsStore settings;
    private readonly IMercuryAdapter adapter;

    public MercuryActionLinker(IMercuryRepository repository, IOperationRepository operations, IMercurySettingsStore settings,
        IMercuryAdapter adapter)
    {
        this.repository = repository;
        this.operations = operations;
        this.settings = settings;
        this.adapter = adapter;
    }

    public async Task<(ExternalActionState, string?)?> StateAsync(
        StoredRegulatoryPlan plan, StoredPlannedAction action, CancellationToken ct = default)
    {
        // Only required Mercury actions get a state; any other action yields null, as does an
        // unknown subject kind.
        if (action.System != ExternalSystem.Mercury || action.Outcome != PlannedActionOutcome.Required) return null;
        // The stored settings and the adapter must both report a provider; this flag only decides
        // whether the fallback cases return a message or null.
        var configured = this.settings.Current.HasProvider && this.adapter.IsConfigured;
        switch (plan.SubjectKind)
        {
            case "TASK":
                var docs = await this.repository.ListIncomingAsync(plan.SubjectId, ct);
                if (docs.Count == 0) return configured
                    ? (ExternalActionState.WaitingForProvider, "Ждёт входящего эВСД поставщика в Меркурии; гашение — само, после сверки с приёмкой.")
                    : null;
                var states = new List<(ExternalActionState State, string? Reason)>();
                foreach (var doc in docs)
                {
                    // A document linked to a found operation takes its state from that operation's
                    // Mercury step; the match state is read only when there is no operation id or
                    // no operation is found.
                    if (doc.OperationId is { } operationId && await this.operations.FindAsync(operationId, ct) is { } operation)
                    {
                        var step = operation.Step(ExternalSystem.Mercury);
                        states.Add((ExternalActionStates.From(step), step.LastError));
                    }
                    else if (doc.MatchState == IncomingVsdMatchState.NeedsReview)
                    {
                        // When the document has no number, the first eight characters of its Uuid
                        // name it; the problems are joined with spaces.
                        states.Add((ExternalActionState.NeedsConfiguration, $"эВСД {doc.Document.Number ?? doc.Document.Uuid[..8]}: {string.Join(" ", doc.ProblemList)}"));
                    }
                    else if (doc.MatchState == IncomingVsdMatchState.Extinguished)
                    {
                        states.Add((ExternalActionState.Succeeded, "Погашен в Меркурии."));
                    }
                    else
                    {
                        states.Add((ExternalActionState.WaitingForProvider, "эВСД получен, ждёт сверки с приёмкой."));
                    }
                }

                // The list is never empty here, so First is safe. OrderBy is stable, so ties keep
                // document order. For example, Succeeded plus WaitingForProvider gives
                // WaitingForProvider.
                var worst = states.OrderBy(s => { var index = Array.IndexOf(Severity, s.State); return index < 0 ? 99 : index; }).First();
                var discharged = states.Count(s => s.State == ExternalActionState.Succeeded);
                // Example: three documents, two Succeeded and one NeedsConfiguration, give "эВСД:
                // 3, погашено 2." followed by the problem text; Trim drops the trailing space when
                // the worst reason is null.
                return (worst.State, $"эВСД: {docs.Count}, погашено {discharged}. {worst.Reason}".Trim());

            case "SHIPMENT":
                if (action.Consignment is { } consignment)
                {
                    var snapshots = await this.repository.ListSnapshotsAsync(plan.SubjectId, ct);
                    // If several snapshots are flagged current, the last one in the list wins.
                    var current = snapshots.LastOrDefault(s => s.IsCurrent);
                    if (current is null)
                    {
                        var latest = snapshots.LastOrDefault();
                        // With no current snapshot, only an annulled latest snapshot changes the
                        // message; the state stays WaitingForProvider.
                        return latest?.DiscardKind == "ANNULLED"
                            ? (ExternalActionState.WaitingForProvider, "эВСД аннулированы — ждёт изменения груза или «Пересобрать».")
                            : (ExternalActionState.WaitingForProvider, "Сведения пересобираются: рейс снова погружают.");
                    }

                    var subject = current.Subject(consignment);
                    var issued = await this.repository.ListOutgoingAsync(plan.SubjectId, ct);
                    // Only documents issued for this consignment's subject are checked, and the
                    // first one with an unfinished withdrawal decides the result.
                    foreach (var document in issued.Where(d => d.Consignment == subject))
                    {
                        var withdrawal = await this.operations.FindByTaskAsync(
                            plan.SubjectId, OperationKind.MercuryWithdrawVsd, $"withdraw-{document.Uuid}", ct);
                        // A withdrawal whose Mercury step has succeeded is ignored, so checking
                        // moves on to the next document and then to the outgoing operation.
                        if (withdrawal is not null && withdrawal.Step(ExternalSystem.Mercury).Status != ExternalStepStatus.Succeeded)
                        {
                            var step = withdrawal.Step(ExternalSystem.Mercury);
                            // If the step status is not Succeeded but From still maps it to
                            // Succeeded, the result is reported as WaitingForProvider instead.
                            return (ExternalActionStates.From(step) == ExternalActionState.Succeeded
                                ? ExternalActionState.WaitingForProvider
                                : ExternalActionStates.From(step), "эВСД аннулируется по решению человека.");
                        }
                    }

                    // The subject string is the task key for the outgoing operation, while
                    // withdrawals are keyed by "withdraw-" plus the document Uuid.
                    var operation = await this.operations.FindByTaskAsync(plan.SubjectId, OperationKind.MercuryOutgoingVsd, subject, ct);
                    if (operation is not null)
                    {
                        var step = operation.Step(ExternalSystem.Mercury);
                        return (ExternalActionStates.From(step), step.LastError);
                    }

                    var outbound = await this.repository.FindOutboundPlanAsync(plan.SubjectId, subject, ct);
                    if (outbound is not null)
                    {
                        // Only WAITING_FOR_MANUAL maps to waiting; every other outbound plan state
                        // is reported as NeedsConfiguration with the plan's note.
                        return (outbound.State == "WAITING_FOR_MANUAL"
                            ? ExternalActionState.WaitingForProvider
                            : ExternalActionState.NeedsConfiguration, outbound.Note);
                    }

                    return configured
                        ? (ExternalActionState.WaitingForProvider, "Ждёт распределения по записям складского журнала Меркурия.")
                        : null;
                }
                // A shipment action without a consignment leaves the switch and returns null.
                break;

            case "MERCURY_DISPOSITION":
                // The first inventory operation in list order decides the state; operations of
                // other kinds are skipped.
                foreach (var operation in await this.operations.ListByTaskAsync(plan.SubjectId, ct))
                {
                    if (operation.Kind == OperationKind.MercuryInventory)
                    {
                        var step = operation.Step(ExternalSystem.Mercury);
                        return (ExternalActionStates.From(step), step.LastError);
                    }
                }

                return configured
                    ? (ExternalActionState.NeedsConfiguration, "Списание не оформлено: нет подходящей записи складского журнала.")
                    : null;

            default:
                return null;
        }

        return null;
    }
}
