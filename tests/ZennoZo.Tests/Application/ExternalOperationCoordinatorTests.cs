/*
 * Tests ExternalOperationCoordinator against in-memory fakes for its storage, licence,
 * transaction, audit and clock dependencies, with one TestHandler for the Etrn system. Rig wires
 * them together. FreezeAsync has the coordinator build and store an operation through the handler,
 * and ProcessDueAsync is then called repeatedly; as the uncertain-send test shows, each call moves
 * the Etrn step one stage on. TestHandler counts submits and lets a test script one failed submit
 * and the lookup result. Operations keeps the saved operations so that Step can read a step's
 * status back. The last test calls ExternalErrors.Classify directly, without the rig.
 */
using System.Security.Cryptography;
using System.Text;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.External;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Sync;
using ZennoZo.Licensing;

namespace ZennoZo.Tests.Application;

/// <summary>The coordinator over in-memory storage: licence hold and release, an uncertain send.</summary>
public sealed class ExternalOperationCoordinatorTests
{
    [Fact]
    public async Task UnlicensedModuleHoldsTheDocumentUntilReleased()
    {
        // Without the Etrn feature, the frozen operation goes to the backlog as held instead of
        // being submitted.
        var rig = new Rig(licensed: false);
        var frozen = await rig.FreezeAsync();

        // Entitlements reads this same HashSet instance, so adding the feature licenses the module
        // again mid-test.
        rig.Features.Add(LicenseFeature.Etrn);
        await rig.Coordinator.ProcessDueAsync();
        Assert.Equal(0, rig.Handler.Submits);   // licensed again, still held until an administrator decides

        // ReleaseHeldAsync returns how many operations it released, one here. The backlog fake's
        // DecideAsync only changes an item that is still Held.
        Assert.Equal(1, await rig.Coordinator.ReleaseHeldAsync([frozen.Operation.Id], "проверено", "admin"));
        await rig.Coordinator.ProcessDueAsync();
        // After the release, the next pass submits exactly once.
        Assert.Equal(1, rig.Handler.Submits);
    }

    [Fact]
    public async Task TimeoutThatMayHaveArrivedIsLookedUpNotResent()
    {
        var rig = new Rig(licensed: true);
        // The first submit fails as an unavailable TIMEOUT marked MayHaveBeenApplied. TestHandler
        // clears NextSubmit once it is used, so any later submit would succeed.
        rig.Handler.NextSubmit = new RegulatoryError(RegulatoryErrorKind.Unavailable, "TIMEOUT", "no answer")
            { MayHaveBeenApplied = true };
        var frozen = await rig.FreezeAsync();

        await rig.Coordinator.ProcessDueAsync();
        // Because the request may have arrived, the step is left Uncertain rather than queued for
        // a resend.
        Assert.Equal(ExternalStepStatus.Uncertain, rig.Step(frozen).Status);

        // Found is what LookupAsync returns. With doc-1 set, the next pass records doc-1 as the
        // step's external reference and marks it Submitted, without calling SubmitAsync.
        rig.Handler.Found = "doc-1";
        await rig.Coordinator.ProcessDueAsync();
        Assert.Equal((ExternalStepStatus.Submitted, "doc-1"), (rig.Step(frozen).Status, rig.Step(frozen).ExternalReference));
        // The third pass polls, and PollAsync always reports Succeeded.
        await rig.Coordinator.ProcessDueAsync();

        Assert.Equal(ExternalStepStatus.Succeeded, rig.Step(frozen).Status);
        // Submits stays at 1: only the timed-out first attempt ever reached SubmitAsync.
        Assert.Equal(1, rig.Handler.Submits);
    }

    [Fact]
    public void AdapterErrorsAreClassifiedByWhatTheyMean()
    {
        // A network failure is Retryable and a format refusal is Rejected. The same Refused kind
        // marked MayHaveBeenApplied is Uncertain, so that flag outweighs the kind. Auth and
        // certificate errors each map to their own class.
        Assert.Equal(ExternalErrorClass.Retryable,
            ExternalErrors.Classify(RegulatoryError.NetworkFailure("etrn", "connection refused")));
        Assert.Equal(ExternalErrorClass.Rejected,
            ExternalErrors.Classify(new RegulatoryError(RegulatoryErrorKind.Refused, "ASTRAL_FORMAT_CHECK_FAILED", "ФЛК")));
        Assert.Equal(ExternalErrorClass.Uncertain, ExternalErrors.Classify(
            new RegulatoryError(RegulatoryErrorKind.Refused, "ASTRAL_409", "уже отправлен") { MayHaveBeenApplied = true }));
        Assert.Equal(ExternalErrorClass.AuthRequired, ExternalErrors.Classify(RegulatoryError.AuthRequired("etrn", "вход")));
        Assert.Equal(ExternalErrorClass.CredentialInvalid,
            ExternalErrors.Classify(RegulatoryError.CertificateInvalid("etrn", "CERTIFICATE_EXPIRED")));
    }

    private sealed class Rig
    {
        /// <summary>
        /// This set is shared with Entitlements, so tests change licensing by editing it.
        /// </summary>
        public readonly HashSet<LicenseFeature> Features = [];
        public readonly Operations Operations = new();
        public readonly BacklogStore Backlog = new();
        public readonly TestHandler Handler = new();
        public readonly ExternalOperationCoordinator Coordinator;
        /// <summary>
        /// Every FreezeAsync uses this one subject.
        /// </summary>
        private readonly Guid _subject = Guid.NewGuid();

        public Rig(bool licensed)
        {
            if (licensed) Features.Add(LicenseFeature.Etrn);
            // TestHandler is the only handler in the list, and BacklogStore receives the
            // operations held for a missing licence.
            Coordinator = new ExternalOperationCoordinator(Operations, new Transactions(), new Audit(), new Clock(),
                [Handler], () => null, new Entitlements(Features), Backlog);
        }

        /// <summary>
        /// Value is read with the null-forgiving operator, so the rig expects freezing to succeed.
        /// </summary>
        public async Task<FrozenOperation> FreezeAsync() =>
            (await Coordinator.FreezeAsync(Handler, _subject, "test")).Value!;

        /// <summary>
        /// Reads the stored operation by id, so the step shows whatever the coordinator last saved.
        /// </summary>
        public ExternalStep Step(FrozenOperation frozen) => Operations.Stored[frozen.Operation.Id].Step(ExternalSystem.Etrn);
    }

    private sealed class TestHandler : IExternalOperationHandler<Guid>
    {
        /// <summary>
        /// Counts every SubmitAsync call, failed ones included.
        /// </summary>
        public int Submits;
        /// <summary>
        /// A one-shot error: SubmitAsync returns it once and then clears it.
        /// </summary>
        public RegulatoryError? NextSubmit;
        public string? Found;

        public string Key => "test";
        public ExternalSystem System => ExternalSystem.Etrn;
        public string AuditActor => "test";
        public string AuditTopic(OperationExecution operation) => "test";
        /// <summary>
        /// Owns returns true for every operation, so this handler claims everything the coordinator
        /// stores.
        /// </summary>
        public bool Owns(OperationExecution operation) => true;
        public bool CanSend => true;
        public bool CanTrack => true;
        public ExternalOperationTiming Timing { get; } =
            new(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);

        /// <summary>
        /// The payload is a FrozenEnvelope serialized from three bytes named t1.xml with a fixed
        /// UnixEpoch time. Its content depends only on the subject, and Thaw parses it back into
        /// the request.
        /// </summary>
        public RegulatoryResult<BuiltOperation> Build(Guid subject) => new BuiltOperation(Guid.NewGuid(), subject,
            OperationKind.EtrnTitle, null, "T1", FrozenEnvelope.Create(Key, [1, 2, 3], "t1.xml", "application/xml",
                new { subject }, DateTimeOffset.UnixEpoch).Serialize(), null);

        public FrozenRequest Thaw(OperationExecution operation, ExternalStep step) => FrozenEnvelope.Parse(step.Payload).ToRequest();

        /// <summary>
        /// Reports that no signature is required.
        /// </summary>
        public Task<RegulatoryResult<SignatureRequirement>> SignRequirementsAsync(OperationExecution operation,
            FrozenRequest request, PreparedContent prepared, CancellationToken ct) =>
            Task.FromResult<RegulatoryResult<SignatureRequirement>>(SignatureRequirement.NotRequired);

        public Task<RegulatoryResult<ExternalSubmission>> SubmitAsync(OperationExecution operation, FrozenRequest request,
            SignedRequest signed, CancellationToken ct)
        {
            Submits++;
            // Reading NextSubmit and then nulling it means only the first submit after a test sets
            // it fails.
            var error = NextSubmit;
            NextSubmit = null;
            return Task.FromResult(error is null
                ? RegulatoryResult<ExternalSubmission>.Ok(new ExternalSubmission("doc-1"))
                : RegulatoryResult<ExternalSubmission>.Fail(error));
        }

        /// <summary>
        /// The lookup always succeeds and returns Found, which stays null until a test sets it.
        /// </summary>
        public Task<RegulatoryResult<string?>> LookupAsync(OperationExecution operation, FrozenRequest request,
            DateTimeOffset firstSentAt, CancellationToken ct) => Task.FromResult(RegulatoryResult<string?>.Ok(Found));

        public Task<RegulatoryResult<ExternalPollResult>> PollAsync(OperationExecution operation, FrozenRequest request,
            string externalReference, CancellationToken ct) =>
            Task.FromResult(RegulatoryResult<ExternalPollResult>.Ok(new ExternalPollResult(ExternalPollState.Succeeded, "done")));

        /// <summary>
        /// Classification defers to ExternalErrors.Classify, the same mapping the last test checks.
        /// </summary>
        public ExternalErrorClass ClassifyError(RegulatoryError error) => ExternalErrors.Classify(error);
    }

    private sealed class Operations : IOperationRepository
    {
        /// <summary>
        /// Keyed by operation id; SaveAsync overwrites the entry, so the latest save wins.
        /// </summary>
        public readonly Dictionary<Guid, OperationExecution> Stored = [];
        private readonly Dictionary<(Guid, ExternalSystem, string), string> _attachments = [];

        public Task<OperationExecution?> FindAsync(Guid id, CancellationToken ct = default) =>
            Task.FromResult(Stored.GetValueOrDefault(id));
        public Task<OperationExecution?> FindByTaskAsync(Guid taskId, OperationKind kind, CancellationToken ct = default) =>
            Task.FromResult(Stored.Values.FirstOrDefault(o => o.TaskId == taskId && o.Kind == kind));
        public Task<OperationExecution?> FindByTaskAsync(Guid taskId, OperationKind kind, string subject, CancellationToken ct = default) =>
            Task.FromResult(Stored.Values.FirstOrDefault(o => o.TaskId == taskId && o.Kind == kind && o.Subject == subject));
        public Task SaveAsync(OperationExecution operation, CancellationToken ct = default)
        {
            Stored[operation.Id] = operation;
            return Task.CompletedTask;
        }
        public Task<IReadOnlyList<OperationExecution>> ListByTaskAsync(Guid taskId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<OperationExecution>>(Stored.Values.Where(o => o.TaskId == taskId).ToList());
        public Task<IReadOnlyList<OperationExecution>> ListAsync(int limit = 200, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<OperationExecution>>(Stored.Values.Take(limit).ToList());
        /// <summary>
        /// Every operation not yet Succeeded counts as unfinished.
        /// </summary>
        public Task<IReadOnlyList<OperationExecution>> ListUnfinishedAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<OperationExecution>>(
                Stored.Values.Where(o => o.Status is not OperationStatus.Succeeded).ToList());
        /// <summary>
        /// Keeps the first content stored under an operation, system and name. A later call with
        /// different content gets the first content back, not its own.
        /// </summary>
        public Task<string> AttachOnceAsync(Guid operationId, ExternalSystem system, string name, string content,
            CancellationToken ct = default) =>
            Task.FromResult(_attachments.TryAdd((operationId, system, name), content) ? content : _attachments[(operationId, system, name)]);
        /// <summary>
        /// An absent attachment comes back as null despite the non-nullable return type.
        /// </summary>
        public Task<string> FindAttachmentAsync(Guid operationId, ExternalSystem system, string name, CancellationToken ct = default) =>
            Task.FromResult(_attachments.GetValueOrDefault((operationId, system, name))!);
        // Hashed as the SQLite store hashes a step's payload.
        public Task<string> PayloadSha256Async(Guid operationId, ExternalSystem system, CancellationToken ct = default) =>
            Task.FromResult(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Stored[operationId].Step(system).Payload!))));
    }

    private sealed class BacklogStore : ILicenseBacklogRepository
    {
        /// <summary>
        /// Keyed by operation id. HoldAsync uses TryAdd, so holding the same operation twice
        /// returns false and keeps the first item.
        /// </summary>
        public readonly Dictionary<Guid, LicenseBacklogItem> Items = [];
        private readonly List<LicenseModulePeriod> _periods = [];

        public Task<IReadOnlyList<LicenseModulePeriod>> ListPeriodsAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<LicenseModulePeriod>>(_periods.ToList());
        /// <summary>
        /// Closes the module's open period, the one with a null Until, at the given time, then
        /// appends a new open period starting from the given start. A module thus has at most one
        /// open period.
        /// </summary>
        public Task OpenPeriodAsync(LicenseFeature module, bool licensed, DateTimeOffset from, DateTimeOffset at,
            CancellationToken ct = default)
        {
            var open = _periods.FindIndex(p => p.Module == module && p.Until is null);
            if (open >= 0) _periods[open] = _periods[open] with { Until = at };
            _periods.Add(new LicenseModulePeriod(module, licensed, from, null));
            return Task.CompletedTask;
        }
        public Task<bool> HoldAsync(LicenseBacklogItem item, CancellationToken ct = default) => Task.FromResult(Items.TryAdd(item.OperationId, item));
        public Task<LicenseBacklogItem?> FindAsync(Guid operationId, CancellationToken ct = default) =>
            Task.FromResult(Items.GetValueOrDefault(operationId));
        public Task<IReadOnlyList<LicenseBacklogItem>> ListAsync(LicenseFeature? module = null, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<LicenseBacklogItem>>(Items.Values.Where(i => module is null || i.Module == module).ToList());
        /// <summary>
        /// Only items still Held are returned, so an item leaves this set once DecideAsync moves it
        /// to another status.
        /// </summary>
        public Task<IReadOnlySet<Guid>> HeldIdsAsync(CancellationToken ct = default) =>
            Task.FromResult<IReadOnlySet<Guid>>(Items.Values.Where(i => i.Status == LicenseBacklogStatus.Held).Select(i => i.OperationId).ToHashSet());
        public Task<bool> DecideAsync(Guid operationId, LicenseBacklogStatus decision, DateTimeOffset at, string by, string? reason,
            CancellationToken ct = default)
        {
            // An unknown id throws KeyNotFoundException here, and an item already decided is left
            // unchanged with false returned.
            if (Items[operationId].Status != LicenseBacklogStatus.Held) return Task.FromResult(false);
            Items[operationId] = Items[operationId] with { Status = decision, DecidedAt = at, DecidedBy = by, DecisionReason = reason };
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Only HasFeature reads the shared set. State and Snapshot throw, so any coordinator use of
    /// them fails the test, and every other check allows everything.
    /// </summary>
    private sealed class Entitlements(HashSet<LicenseFeature> features) : IEntitlements
    {
        public bool HasFeature(LicenseFeature feature) => features.Contains(feature);
        public LicenseStatus State => throw new NotSupportedException();
        public LicenseSnapshot Snapshot => throw new NotSupportedException();
        public bool CanStartNewWork => true;
        public bool CanUseWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys) => true;
        public bool CanPairAnotherDevice(IReadOnlyCollection<DeviceSlot> devices) => true;
        public void EnsureNewWork(LicenseGate gate) { }
        public void EnsureWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys) { }
        public void EnsureCanPairDevice(IReadOnlyCollection<DeviceSlot> devices) { }
    }

    private sealed class Transactions : IUnitOfWork
    {
        /// <summary>
        /// Runs the work directly, with no transaction around it.
        /// </summary>
        public Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct = default) => work();
    }

    private sealed class Audit : IAuditLog
    {
        /// <summary>
        /// Audit events are discarded, and RecentAsync always returns an empty list.
        /// </summary>
        public Task WriteAsync(AuditEvent auditEvent, CancellationToken ct = default) => Task.CompletedTask;
        public Task<IReadOnlyList<AuditEvent>> RecentAsync(int limit, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AuditEvent>>([]);
    }

    private sealed class Clock : IClock
    {
        private DateTimeOffset _now = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Each read of UtcNow advances the clock one second before returning it, so no two reads
        /// return the same time.
        /// </summary>
        public DateTimeOffset UtcNow => _now = _now.AddSeconds(1);
    }
}
