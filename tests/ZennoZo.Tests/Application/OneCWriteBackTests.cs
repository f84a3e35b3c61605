/*
 * Checks that WriteBackService, built over a SQLite test rig's repositories and an adapter whose
 * reported capabilities turn acceptance off, rejects a receipt's acceptance once and never sends
 * it. The rig receives a task and SendDueAsync runs. The rig clock then moves an hour on, and a
 * second SendDueAsync must send nothing.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Sync;
using ZennoZo.Domain.Sync;
using ZennoZo.Tests.Sqlite;

namespace ZennoZo.Tests.Application;

public sealed class OneCWriteBackTests
{
    /// <summary>A 1С that reports itself supported but takes no acceptance documents.</summary>
    sealed class NoAcceptance : IZennoZo1CAdapter
    {
        /// <summary>
        /// Every Submit* method forwards to SubmitAcceptanceAsync, so this counts any submission at
        /// all.
        /// </summary>
        public int Submitted;
        public string Id => "test";
        /// <summary>
        /// The features are Legacy with Acceptance turned off, and the capabilities are marked as
        /// Reported.
        /// </summary>
        public Task<OneCCapabilities> GetCapabilitiesAsync(CancellationToken ct = default) => Task.FromResult(new OneCCapabilities(
            "test", OneCEdition.Generic, new OneCConfigurationInfo("Торговля", "Торговля", "1.0", "test"), null, null, true, "", OneCFeatures.Legacy with { Acceptance = false }, [], OneCCapabilitiesSource.Reported));
        /// <summary>
        /// The read methods throw, so the test fails if write-back ever calls them.
        /// </summary>
        public Task<IReadOnlyList<OneCWarehouse>> GetWarehousesAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<OneCProduct>> GetProductsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<SourceTask>> GetTasksAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<OneCSubmissionResult> SubmitAcceptanceAsync(OneCSubmission s, CancellationToken ct = default) { Submitted++; return Task.FromResult(new OneCSubmissionResult(WriteBackOutcome.Recorded)); }
        public Task<OneCSubmissionResult> SubmitPlacementAsync(OneCSubmission s, CancellationToken ct = default) => SubmitAcceptanceAsync(s, ct);
        public Task<OneCSubmissionResult> SubmitPickingAsync(OneCSubmission s, CancellationToken ct = default) => SubmitAcceptanceAsync(s, ct);
        public Task<OneCSubmissionResult> SubmitShipmentAsync(OneCSubmission s, CancellationToken ct = default) => SubmitAcceptanceAsync(s, ct);
    }

    [Fact]
    public async Task An_acceptance_1C_does_not_take_is_rejected_once_and_not_sent_again()
    {
        await using var rig = await SqliteRig.StartAsync();
        var taskId = await rig.ReceiveAsync();
        var adapter = new NoAcceptance();
        var writeBack = new WriteBackService(rig.Get<IOperationRepository>(), rig.Get<ITaskRepository>(), rig.Get<IPutAwayRepository>(),
            rig.Get<IProductRepository>(), rig.Get<ILocationRepository>(), new OneCAdapterWriteBack(new OneCIntegration(adapter, rig.Clock)),
            rig.Get<IUnitOfWork>(), rig.Clock);

        await writeBack.SendDueAsync();
        // The clock moves an hour forward so that the second pass runs at a later time; it must
        // still send nothing.
        rig.Clock.Now = rig.Clock.Now.AddHours(1);
        Assert.Equal(0, await writeBack.SendDueAsync());

        var acceptance = (await rig.Get<IOperationRepository>().FindByTaskAsync(taskId, OperationKind.ReceiptAcceptance))!;
        var step = acceptance.Step(ExternalSystem.OneC);
        // The step is Rejected after one attempt, yet the adapter counted no submissions, so the
        // rejection comes from the capabilities before SubmitAcceptanceAsync is reached. LastError
        // must contain "не принимает".
        Assert.Equal((ExternalStepStatus.Rejected, 1, 0), (step.Status, step.Attempts, adapter.Submitted));
        Assert.Contains("не принимает", step.LastError);
    }
}
