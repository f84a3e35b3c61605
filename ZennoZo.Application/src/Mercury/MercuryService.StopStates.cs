/*
 * Reports the Mercury outbound status of each stop in a shipment's regulatory plan. For each
 * qualifying action it resolves the stop number, subject and customer name, then picks one status
 * source: the plan's configuration reason, withdrawals of already issued documents, a recorded
 * outgoing-VSD operation, or the stored outbound plan. Issued documents are loaded once and shared
 * across all stops.
 */
using ZennoZo.Application.External;
using ZennoZo.Application.Outbound;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Outbound;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Mercury;

public sealed partial class MercuryService : IExternalOperationSource, IMercuryResultSink
{
    /// <summary>
    /// Builds one state per Mercury stop in plan order, or an empty list when there is no plan.
    /// Branch priority per stop: needs configuration, then active withdrawals, then recorded operation, then
    /// outbound plan.
    /// </summary>
    public async Task<IReadOnlyList<StopState>> StopStatesAsync(
        MercuryShipmentSnapshot snapshot, StoredRegulatoryPlan? plan, CancellationToken ct = default)
    {
        var states = new List<StopState>();
        // Loaded once before the loop, then filtered per stop by subject rather than by
        // consignment.
        var issued = await IssuedDocumentsAsync(snapshot, ct);

        // Actions not required and actions without a consignment never produce a state.
        var planned = (plan?.Actions ?? [])
            .Where(a => a.System == ExternalSystem.Mercury && a.Outcome != PlannedActionOutcome.NotRequired && a.Consignment is not null);

        foreach (var action in planned)
        {
            var consignment = action.Consignment!;
            var subject = snapshot.Subject(consignment);
            // When the key yields no stop number, the type's default is used, so the customer
            // lookup below can only match a stop with that sequence.
            var number = MercuryOutboundKeys.Stop(consignment).GetValueOrDefault();
            // Falls back to the consignment string when no stop has this sequence.
            var customer = snapshot.Facts.Stops.FirstOrDefault(s => s.Sequence == number)?.Destination.Name ?? consignment;

            // Actions that need configuration report Pending with the plan's reason and no documents, without
            // consulting issued documents or operations.
            if (action.Outcome == PlannedActionOutcome.NeedsConfiguration)
            {
                states.Add(new StopState(number, consignment, subject, customer,
                    ExternalActionState.Pending, action.Reason, [], OperationId: null, Annulled: false));
                continue;
            }

            var documents = issued.Where(d => d.Consignment == subject).ToList();
            var withdrawals = new List<OperationExecution>();
            // Withdrawals whose Mercury step is Skipped are dropped, so a stop where every
            // withdrawal is skipped falls through to the operation branch.
            foreach (var document in documents)
                if (await WithdrawalOfAsync(snapshot.ShipmentId, document.Uuid, ct) is { } withdrawal
                    && withdrawal.Step(ExternalSystem.Mercury).Status != ExternalStepStatus.Skipped)
                    withdrawals.Add(withdrawal);

            if (withdrawals.Count > 0)
            {
                // Every document must have a counted withdrawal, and all of them must have
                // succeeded. For example, with 3 documents and 2 succeeded withdrawals, allDone is
                // false and no step has failed, so the state is Processing.
                var allDone = withdrawals.Count == documents.Count
                    && withdrawals.All(w => w.Step(ExternalSystem.Mercury).Status == ExternalStepStatus.Succeeded);
                // The first step that has not succeeded decides the state, and its LastError is
                // appended to the message.
                var failed = withdrawals.Select(w => w.Step(ExternalSystem.Mercury))
                    .FirstOrDefault(x => x.Status != ExternalStepStatus.Succeeded);
                states.Add(new StopState(number, consignment, subject, customer,
                    allDone ? ExternalActionState.Succeeded : failed is null ? ExternalActionState.Processing
                        : ExternalActionStates.From(failed),
                    allDone ? "эВСД аннулирован" : "идёт аннулирование эВСД" + (failed?.LastError is { } lastError ? ": " + lastError : ""),
                    documents, OperationId: null, Annulled: true));
                continue;
            }

            // Looked up by shipment, operation kind and subject, so at most one recorded operation
            // drives the state.
            var projection = await _operations.FindByTaskAsync(snapshot.ShipmentId,
                OperationKind.MercuryOutgoingVsd, subject, ct);
            if (projection is not null)
            {
                var step = projection.Step(ExternalSystem.Mercury);
                states.Add(new StopState(number, consignment, subject, customer, ExternalActionStates.From(step), step.LastError,
                    documents, projection.Id, false));
            }
            else
            {
                var outbound = await _repository.FindOutboundPlanAsync(snapshot.ShipmentId, subject, ct);
                // The state is true when there is no outbound plan, when its state is null, or
                // when it is WAITING_FOR_MANUAL, giving Planned. Any other state gives Pending.
                var waiting = outbound?.State is null or "WAITING_FOR_MANUAL";
                states.Add(new StopState(number, consignment, subject, customer,
                    waiting ? ExternalActionState.Planned : ExternalActionState.Pending,
                    outbound?.Note ?? "ждёт подбора записей складского журнала и оформления", documents, OperationId: null, Annulled: false));
            }
        }
        // States follow plan order, and stops whose actions were filtered out are absent.
        return states;
    }
}
