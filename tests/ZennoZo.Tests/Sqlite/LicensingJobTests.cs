/*
 * Runs the licence service and the licence-aware external operation coordinator over a real SQLite
 * rig. The first test restarts LicenseService on the same database file and checks that the
 * evaluation period keeps its first-seen date. The second switches a stub entitlement off between
 * two freezes, then checks submission, the held backlog entry, the licence periods and the
 * one-time administrator decision. A stub ЭДО handler stands in for the external system and
 * records every submission.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Sync;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Licensing;
using ZennoZo.Tests.Licensing;

namespace ZennoZo.Tests.Sqlite;

/// <summary>The licence and the licence-held external operations over SQLite.</summary>
public sealed class LicensingJobTests
{
    private static readonly DateTimeOffset Start = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each call builds a new service over the given database; InitializeAsync has to finish before
    /// Current is read.
    /// </summary>
    private static async Task<LicenseService> StartedAsync(SqliteDatabase db, TestClock clock)
    {
        var repository = new SqliteLicenseRepository(db);
        var service = new LicenseService(repository, LicenseTrust.Embedded, new TestMachine("3f2504e0-4f89-11d3-9a0c-0305e82c3301"),
            new TestInstallation(LicenseRig.InstallationId), [new DatabaseLicenseAnchorStore(repository, clock)], new TestAudit(), clock);
        await service.InitializeAsync();
        return service;
    }

    [Fact]
    public async Task The_evaluation_opens_on_first_start_and_keeps_its_first_seen_date_across_a_restart()
    {
        await using var rig = await SqliteRig.StartAsync();
        var clock = new TestClock(Start);
        var first = (await StartedAsync(rig.Db, clock)).Current;
        // On first start, the evaluation runs 30 days from the clock's time with all 30 days left.
        Assert.Equal(new EvaluationInfo(Start, Start.AddDays(30), 30, true), first.Evaluation);

        clock.Now = Start.AddDays(3);
        // A new SqliteDatabase over the same file stands in for a restart; three days on, the
        // start stays fixed and 30 − 3 = 27 days remain.
        var restarted = (await StartedAsync(new SqliteDatabase(rig.Db.DatabasePath), clock)).Current;

        Assert.Equal(new EvaluationInfo(Start, Start.AddDays(30), 27, true), restarted.Evaluation);
    }

    [Fact]
    public async Task An_operation_is_frozen_once_and_held_in_the_backlog_when_its_module_is_not_licensed()
    {
        await using var rig = await SqliteRig.StartAsync();
        var modules = new Modules();
        var backlog = new SqliteLicenseBacklogRepository(rig.Db);
        var handler = new EdoHandler();
        // The coordinator is given the rig's repositories, the one stub handler, the switchable
        // entitlements and the SQLite backlog.
        var coordinator = new ExternalOperationCoordinator(rig.Get<IOperationRepository>(), rig.Get<IUnitOfWork>(),
            rig.Get<IAuditLog>(), rig.Clock, [handler], () => null, modules, backlog);
        var licensed = (await rig.ImportAsync("1c-1", new SourceTaskLine(new SourceRef("p-milk", "Молоко"), SqliteRig.CountedGtin, 1, "шт"))).Id;
        var late = (await rig.ImportAsync("1c-2", new SourceTaskLine(new SourceRef("p-milk", "Молоко"), SqliteRig.CountedGtin, 2, "шт"))).Id;

        // Freezing the same task twice returns the operation made the first time; Created is true
        // only on the first call, and nothing is backlogged.
        var frozen = (await coordinator.FreezeAsync(handler, licensed, "admin")).Value!;
        var again = (await coordinator.FreezeAsync(handler, licensed, "admin")).Value!;
        Assert.Equal((true, false, frozen.Operation.Id), (frozen.Created, again.Created, again.Operation.Id));
        Assert.Empty(await backlog.ListAsync());
        // While the module is licensed, processing submits the frozen operation.
        await coordinator.ProcessDueAsync();

        modules.Edo = false;
        // Freezing still succeeds with ЭДО switched off, but processing holds the operation in the
        // backlog instead of submitting it.
        var held = (await coordinator.FreezeAsync(handler, late, "admin")).Value!;
        await coordinator.ProcessDueAsync();

        var item = Assert.Single(await coordinator.BacklogAsync());
        Assert.Equal((held.Operation.Id, LicenseFeature.Edo, LicenseBacklogReason.PlannedUnlicensed, LicenseBacklogStatus.Held),
            (item.OperationId, item.Module, item.Reason, item.Status));
        // Only the operation frozen under the licence reached the handler.
        Assert.Equal(new[] { frozen.Operation.Id }, handler.Submitted);
        // Switching the module off yields two ЭДО periods: a licensed one with an end, then an
        // unlicensed one that is still open.
        Assert.Equal(new[] { (true, true), (false, false) },
            (await coordinator.LicencePeriodsAsync()).Where(p => p.Module == LicenseFeature.Edo).Select(p => (p.Licensed, p.Until is not null)));

        // Held until an administrator decides, once.
        Assert.Equal("backlog.module_not_licensed", (await Assert.ThrowsAsync<DomainException>(() =>
            coordinator.ReleaseHeldAsync([item.OperationId], "наш", "admin"))).Code);
        // Dismissal returns the number of items decided; a second dismissal fails because the item
        // is no longer held.
        Assert.Equal(1, await coordinator.DismissHeldAsync([item.OperationId], "не наш", "admin"));
        Assert.Equal("backlog.not_held", (await Assert.ThrowsAsync<DomainException>(() =>
            coordinator.DismissHeldAsync([item.OperationId], "не наш", "admin"))).Code);
        var decided = (await backlog.FindAsync(item.OperationId))!;
        // The decision records who made it and why.
        Assert.Equal((LicenseBacklogStatus.Dismissed, "admin", "не наш"), (decided.Status, decided.DecidedBy, decided.DecisionReason));
    }

    /// <summary>A licence whose ЭДО module is switched by the test (no key can be made here).</summary>
    private sealed class Modules : IEntitlements
    {
        public bool Edo = true;
        /// <summary>
        /// Every feature other than ЭДО is always granted; ЭДО follows the Edo field.
        /// </summary>
        public bool HasFeature(LicenseFeature feature) => feature != LicenseFeature.Edo || Edo;
        public LicenseStatus State => LicenseStatus.Active;
        public LicenseSnapshot Snapshot => throw new NotSupportedException();
        public bool CanStartNewWork => true;
        public bool CanUseWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys) => true;
        public bool CanPairAnotherDevice(IReadOnlyCollection<DeviceSlot> devices) => true;
        public void EnsureNewWork(LicenseGate gate) { }
        public void EnsureWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys) { }
        public void EnsureCanPairDevice(IReadOnlyCollection<DeviceSlot> devices) { }
    }

    /// <summary>An ЭДО buyer title of a receipt: a fixed envelope, sent and settled at once.</summary>
    private sealed class EdoHandler : IExternalOperationHandler<Guid>
    {
        /// <summary>
        /// Submission ids are kept in order; the external reference doc-N is numbered by this
        /// list's count.
        /// </summary>
        public readonly List<Guid> Submitted = [];
        public string Key => "edo-test";
        public ExternalSystem System => ExternalSystem.Edo;
        public string AuditActor => "edo";
        public string AuditTopic(OperationExecution operation) => "edo";
        public bool Owns(OperationExecution operation) => operation.Kind == OperationKind.EdoBuyerTitle;
        public bool CanSend => true;
        public bool CanTrack => true;
        /// <summary>
        /// All timings are zero, so retries and polls never wait.
        /// </summary>
        public ExternalOperationTiming Timing { get; } =
            new(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);

        /// <summary>
        /// The built operation wraps a fixed three-byte payload in a FrozenEnvelope stamped with
        /// the Unix epoch, so the stored form depends only on the task id.
        /// </summary>
        public RegulatoryResult<BuiltOperation> Build(Guid task) => new BuiltOperation(Guid.NewGuid(), task,
            OperationKind.EdoBuyerTitle, null, "УПД-1", FrozenEnvelope.Create(Key, [1, 2, 3], "upd.xml", "application/xml",
                new { task }, DateTimeOffset.UnixEpoch).Serialize(), null);

        /// <summary>
        /// Thaw parses the frozen envelope stored in the step's payload back into a request.
        /// </summary>
        public FrozenRequest Thaw(OperationExecution operation, ExternalStep step) => FrozenEnvelope.Parse(step.Payload).ToRequest();

        /// <summary>
        /// This stub never asks for a signature.
        /// </summary>
        public Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(OperationExecution operation,
            FrozenRequest request, PreparedContent prepared, CancellationToken ct) =>
            Task.FromResult<RegulatoryResult<SignatureRequirement>>(SignatureRequirement.NotRequired);

        public Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(OperationExecution operation, FrozenRequest request,
            SignedRequest signed, CancellationToken ct)
        {
            Submitted.Add(operation.Id);
            return Task.FromResult(RegulatoryResult<ExternalSubmission>.Ok(new ExternalSubmission("doc-" + Submitted.Count)));
        }

        public Task<RegulatoryResult<string?>> LookupAsync(OperationExecution operation, FrozenRequest request,
            DateTimeOffset firstSentAt, CancellationToken ct) => Task.FromResult(RegulatoryResult<string?>.Ok(null));

        public Task<RegulatoryResult<ExternalPollResult>> PollAsync(OperationExecution operation, FrozenRequest request,
            string externalReference, CancellationToken ct) =>
            Task.FromResult(RegulatoryResult<ExternalPollResult>.Ok(new ExternalPollResult(ExternalPollState.Succeeded, "принят")));

        /// <summary>
        /// Errors are classified by the shared ExternalErrors rules.
        /// </summary>
        public ExternalErrorClass ClassifyError(RegulatoryError error) => ExternalErrors.Classify(error);
    }
}
