namespace ZennoZo.Licensing;

/// <summary>
/// The licence service for one ZennoZo installation.
/// 
/// <para>
/// Holds the verification keys, the store, the anchor and the trusted clock. The
/// desktop performs a synchronous check once at start-up and records the outcome
/// with <see cref="TickAsync"/> on a timer and at <see cref="ShutdownAsync"/>.
/// Nothing here is ever re-read "later" for a different answer: the evaluator is a
/// pure function of what is on disc and what the clock says, so the answer a screen
/// shows is the answer a printed receipt was backed by.
/// </para>
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// The actor name for records this service writes on its own account, not on a user's.
    /// Stable: it appears in the licence log and an auditor reads it.
    /// </summary>
    public const string SystemActor = "licensing";

    private readonly ILicenseRepository _repository;
    private readonly LicenseTrust _trust;
    private readonly IMachineIdentitySource _machine;
    private readonly ILicenseInstallation _installation;
    private readonly IReadOnlyList<ILicenseAnchorStore> _stores;
    private readonly ILicenseAudit _audit;
    private readonly TimeProvider _time;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _tamperReported = new(StringComparer.Ordinal);
    /// <summary>
    /// Read outside the gate by Evaluate, Anchors, Anchor and History, and only ever replaced whole
    /// in CommitAsync, so a reader sees either the old state or the new one, never a mix.
    /// </summary>
    private volatile State? _state;
    private LicenseStatus? _lastStatus;
    private string? _machineKey;

    public LicenseService(
        ILicenseRepository repository,
        LicenseTrust trust,
        IMachineIdentitySource machine,
        ILicenseInstallation installation,
        IEnumerable<ILicenseAnchorStore> anchorStores,
        ILicenseAudit audit,
        TimeProvider time)
    {
        _repository = repository;
        _trust = trust;
        _machine = machine;
        _installation = installation;
        _stores = anchorStores.ToList();
        _audit = audit;
        _time = time;
    }

    /// <summary>This computer's key.</summary>
    public string MachineKey => _machineKey ??= MachineBindings.MachineKey(_machine);

    /// <summary>This installation's identity.</summary>
    public string InstallationId => _installation.InstallationId;

    /// <summary>The licence situation at the clock's current time.</summary>
    public LicenseSnapshot Current => Evaluate(_time.GetUtcNow());

    /// <summary>The licence situation at an arbitrary time. A pure function — used by tests.</summary>
    public LicenseSnapshot Evaluate(DateTimeOffset now)
    {
        var state = _state ?? EnsureInitialized();
        return LicenseEvaluator.Evaluate(state.Licences, state.Anchor, now);
    }

    /// <summary>The anchor replicas.</summary>
    public IReadOnlyList<AnchorReport> Anchors => (_state ?? EnsureInitialized()).Anchors;

    /// <summary>The merged anchor, for the licence screen's diagnostics.</summary>
    public LicenseAnchor Anchor => (_state ?? EnsureInitialized()).Anchor;

    private State EnsureInitialized()
    {
        InitializeAsync().GetAwaiter().GetResult();
        return _state!;
    }

    /// <summary>
    /// The start-up check. Reads every anchor replica and every stored licence, records
    /// the start, and re-evaluates; the desktop never waits on a server for this.
    /// </summary>
    /// <returns>
    /// Nothing: success is "the in-memory state below is now meaningful"; failure is the
    /// exception escaping.
    /// </returns>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate: when two callers race to start up, the second finds
            // the state already built and returns without writing a second start record.
            if (_state is not null)
            {
                return;
            }
            var now = _time.GetUtcNow();
            // Passing null means only the replicas on disc count at start-up; there is no
            // in-memory anchor yet to merge in.
            var (anchorIn, reports) = await ReadAnchorsAsync(null, ct);
            var anchor = anchorIn;
            // A null merged anchor means no replica gave a usable anchor. The evaluation starts
            // from scratch with FirstSeenUtc set to now, and only this path writes the
            // evaluation_started record.
            if (anchor is null)
            {
                anchor = new LicenseAnchor { MachineKey = MachineKey, FirstSeenUtc = now, HighestObservedUtc = now };
                // The audit payload slices MachineKey[..12], so the machine key must be at least
                // 12 characters long or this record throws.
                await _audit.WriteAsync(
                    SystemActor,
                    "license.evaluation_started",
                    new
                    {
                        StartedAt = now,
                        MachineKey = MachineKey[..12],
                    },
                    ct);
            }
            anchor = anchor with { LastStartUtc = now };
            await CommitAsync(anchor, reports, now, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The ordinary monitoring tick: records process liveness and re-evaluates. Drops to
    /// <see cref="InitializeAsync"/> if start-up has not run yet.
    /// </summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        if (_state is null)
        {
            await InitializeAsync(ct);
            return;
        }
        await _gate.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow();
            // The in-memory anchor is merged with the replicas. What this process already holds is
            // therefore kept even when every replica fails to read.
            var (anchor, reports) = await ReadAnchorsAsync(_state.Anchor, ct);
            await CommitAsync(anchor, reports, now, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The orderly shutdown record.</summary>
    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        // Without a start-up there is nothing to record; the state is not built here just to write
        // a shutdown.
        if (_state is null)
        {
            return;
        }
        await _gate.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow();
            var (anchor, reports) = await ReadAnchorsAsync(_state.Anchor, ct);
            await CommitAsync(anchor with { LastShutdownUtc = now }, reports, now, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task CommitAsync(
        LicenseAnchor anchor,
        IReadOnlyList<AnchorReport> reports,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Licences are read from the repository again on every commit, so a licence inserted just
        // before this call is included.
        var licences = await LoadLicencesAsync(anchor, ct);

        // The furthest this machine has ever acted is at least the furthest any
        // verified licence was issued: a licence cannot be from the future of this
        // machine's own history.
        var highest = new[] { anchor.HighestObservedUtc }
            .Concat(licences.Where(l => l.Verified is not null).Select(l => l.Verified!.Document.IssuedAt))
            .Max();
        // Example: the anchor's highest time is 10:00 and a verified licence was issued at 12:00,
        // so highest is 12:00. A clock reading 11:00 is then behind by an hour, which is reported
        // as a rollback if the tolerance is smaller than that.
        var detection = ClockRollbackDetector.Check(now, highest, LicensePolicy.ClockTolerance);
        if (detection.RolledBack)
        {
            var record = anchor.LastRollback;
            // One event per rollback, not one per tick: a VM paused for a day produces
            // many ticks on resume, all about the same step backwards.
            if (record is null
                || record.HighestObservedUtc != highest
                || now - record.DetectedAtUtc > TimeSpan.FromHours(1))
            {
                var message = ClockRollbackDetector.Describe(now, highest);
                anchor = anchor with { LastRollback = new ClockRollbackRecord(now, highest, message) };
                await _audit.WriteAsync(
                    SystemActor,
                    "license.clock_rollback_detected",
                    new { NowUtc = now, HighestObservedUtc = highest, BehindHours = Math.Round(detection.Behind.TotalHours, 1) },
                    ct);
            }
        }
        else if (now > anchor.HighestObservedUtc)
        {
            anchor = anchor with { HighestObservedUtc = now };
        }
        // The anchor is stamped with this machine's key on every commit, whatever key the replicas
        // carried.
        anchor = anchor with { LastLicenseValidationUtc = now, MachineKey = MachineKey };

        // The state is published before the replicas are written. PersistAsync swallows store
        // failures, so the in-memory anchor stays in force until a later tick writes it out.
        _state = new State(licences, anchor, reports);
        await PersistAsync(anchor, ct);

        var status = LicenseEvaluator.Evaluate(licences, anchor, now);
        // _lastStatus starts as null, so the first commit in a process always writes
        // state_changed, with From as null.
        if (_lastStatus != status.Status)
        {
            // A changed status is what a customer's administrator asks about.
            await _audit.WriteAsync(
                SystemActor,
                "license.state_changed",
                new
                {
                    From = _lastStatus is { } from ? LicensePolicy.Name(from) : null,
                    To = status.StatusName,
                    status.License?.LicenseId,
                    status.ValidUntil,
                    status.NewWorkAllowed,
                },
                ct);
            _lastStatus = status.Status;
        }
    }

    // ===== Installing =====

    /// <summary>
    /// Installs an uploaded licence file. Three outcomes:
    /// <list type="bullet">
    /// <item>accepted — the new licence replaces the working one;</item>
    /// <item>already installed — nothing is written again;</item>
    /// <item>refused — a stable <see cref="LicenseException"/> code, with a remedy.</item>
    /// </list>
    /// </summary>
    public async Task<LicenseInstallResult> InstallAsync(
        byte[] file,
        string actor,
        CancellationToken ct = default)
    {
        // Called before taking the gate because InitializeAsync takes the same gate itself.
        // SemaphoreSlim is not re-entrant, so calling it inside would wait forever.
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow();
            var state = _state!;

            // One reading of the file, shared by every record below: an administrator
            // hunting a refusal needs to recognise the file both ways, by number and by byte
            // fingerprint.
            VerifiedLicense verified;
            try
            {
                verified = LicenseVerifier.Verify(file, _trust);
            }
            catch (LicenseException refused)
            {
                // Rethrown unchanged so the caller receives the verifier's own code, the same code
                // that was just recorded.
                await RejectedAsync(actor, refused.Code, file, null, ct);
                throw;
            }
            var document = verified.Document;

            // Each RefuseAsync throws, so only the first failing check is recorded and reported.
            // This order sets which code a file that breaks several rules gets.
            if (!SameInstallation(document.InstallationId))
            {
                await RefuseAsync(actor, "license.other_installation", file, document.LicenseId, ct);
            }
            if (!MachineBindings.Matches(document.MachineBinding, _installation.InstallationId, _machine))
            {
                await RefuseAsync(actor, "license.other_machine", file, document.LicenseId, ct);
            }
            if (state.Anchor.ReleasedLicenseIds.Contains(document.LicenseId, StringComparer.Ordinal))
            {
                await RefuseAsync(actor, "license.released", file, document.LicenseId, ct);
            }
            // A file more than 7 days past the end of its term is refused.
            if (now >= document.ValidUntil.AddDays(7))
            {
                await RefuseAsync(actor, "license.expired", file, document.LicenseId, ct);
            }

            // Taken before the insert, so the result can name the licence that was in effect
            // before this install.
            var before = LicenseEvaluator.Evaluate(state.Licences, state.Anchor, now);

            // Already installed: the same file, offered again — an impatient double click,
            // a page refreshed in the confirmation. Nothing is written twice.
            if (state.Licences.Any(l => l.Stored.DocumentSha256 == verified.DocumentSha256 && l.Verified is not null))
            {
                await _audit.WriteAsync(
                    actor,
                    "license.install_repeated",
                    new { document.LicenseId, verified.DocumentSha256 },
                    ct);
                return new LicenseInstallResult(verified, true, before.License?.LicenseId, false, before);
            }

            // A licence issued before one already held for this machine is not an upgrade.
            var newerHeld = state.Licences.Any(l =>
                l.Verified is { } held
                && l.BindingProblem is null
                && !l.Released
                && held.Document.IssuedAt > document.IssuedAt);
            // Only a held licence issued strictly later refuses the file. An equal IssuedAt is
            // accepted.
            if (newerHeld)
            {
                await RefuseAsync(actor, "license.not_newer", file, document.LicenseId, ct);
            }

            // The file is stored before the clock reset and the commit. It becomes visible only
            // through LoadLicencesAsync in the commit below.
            await _repository.InsertAsync(
                new StoredLicense(
                    0,
                    document.LicenseId,
                    verified.KeyId,
                    verified.DocumentSha256,
                    verified.DocumentBytes,
                    verified.Signature,
                    file,
                    now,
                    actor),
                ct);

            // A licence that carries a clock reset lets the anchor accept a step
            // backwards at this one point. The reset must name the anchor's own highest
            // observed moment, within a minute, and is verified, being inside the signed
            // document.
            var anchor = state.Anchor;
            var reset = document.ClockReset;
            // The reset must name the anchor's highest moment to within a minute either side.
            // Example: anchor at 10:00:00 and reset at 10:00:45 is accepted; a reset at 10:01:30
            // is ignored, and the licence installs without a reset.
            var reset_ = reset is not null
                && (reset.HighestObservedUtc - anchor.HighestObservedUtc).Duration() <= TimeSpan.FromMinutes(1);
            if (reset_)
            {
                // A new clock epoch begins. Now becomes the baseline even when it is behind the
                // old highest moment, and the rollback record is cleared so the step back is no
                // longer reported.
                anchor = anchor with
                {
                    ClockEpoch = anchor.ClockEpoch + 1,
                    HighestObservedUtc = now,
                    LastRollback = null,
                };
                await _audit.WriteAsync(
                    actor,
                    "license.clock_reset",
                    new
                    {
                        document.LicenseId,
                        previous = state.Anchor.HighestObservedUtc,
                        now,
                    },
                    ct);
            }

            await _audit.WriteAsync(
                actor,
                "license.installed",
                new
                {
                    document.LicenseId,
                    replacedLicenseId = before.License?.LicenseId,
                    document.Replaces,
                    document.RequestId,
                    document.Plan,
                    document.ValidFrom,
                    document.ValidUntil,
                    warehouses = document.Limits.Warehouses,
                    mobileDevices = document.Limits.MobileDevices,
                    document.Features,
                    verified.KeyId,
                    verified.DocumentSha256,
                    bindingFactors = document.MachineBinding.Factors,
                },
                ct);

            // The replica reports from the last read are reused; the replicas are not read again
            // here.
            await CommitAsync(anchor, state.Anchors, now, ct);
            // Read from _state because CommitAsync has just replaced it with a state that includes
            // the new licence.
            var after = LicenseEvaluator.Evaluate(_state!.Licences, _state.Anchor, now);
            return new LicenseInstallResult(verified, false, before.License?.LicenseId, reset_, after);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Records a refusal to install and throws it: every rejected file has to leave a trace.
    /// </summary>
    private async Task RefuseAsync(string actor, string code, byte[] file, string? licenseId, CancellationToken ct)
    {
        await RejectedAsync(actor, code, file, licenseId, ct);
        throw new LicenseException(code, LicenseMessages.For(code));
    }

    /// <summary>
    /// Records a refused file without deciding whether to throw about it, so that the
    /// actor who handled a refusal is named, whichever path it took.
    /// </summary>
    private Task RejectedAsync(string actor, string code, byte[] file, string? licenseId, CancellationToken ct) =>
        _audit.WriteAsync(
            actor,
            "license.rejected",
            new
            {
                reason = code,
                licenseId,
                documentSha256 = LicenseJson.Sha256(file),
                bytes = file.Length,
            },
            ct);

    // ===== Requests =====

    /// <summary>
    /// Builds the activation request: identifies the computer, the organization and
    /// the software version, and records that it was created.
    /// Nothing is sent anywhere — the desk carries it to issuance.
    /// </summary>
    public async Task<ActivationRequest> CreateActivationRequestAsync(
        LicenseCustomer organization,
        string version,
        string computerName,
        string actor,
        CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        var now = _time.GetUtcNow();
        // Evaluated outside the gate from whatever state was last published.
        var current = Evaluate(now);
        var request = new ActivationRequest
        {
            Kind = "activation",
            RequestId = ActivationRequest.NewRequestId(now),
            CreatedAt = now,
            InstallationId = _installation.InstallationId,
            MachineBinding = MachineBindings.Create(_installation.InstallationId, _machine),
            Organization = organization,
            ZennoZoVersion = version,
            ComputerName = computerName,
            HighestObservedUtc = _state!.Anchor.HighestObservedUtc,
            CurrentLicenseId =
                current.Status is LicenseStatus.Invalid or LicenseStatus.MachineMismatch
                    ? null
                    : current.License?.LicenseId,
        };
        await _audit.WriteAsync(
            actor,
            "license.activation_request_created",
            new { request.RequestId, request.MachineBinding.Factors, request.CurrentLicenseId, status = current.StatusName },
            ct);
        return request;
    }

    /// <summary>
    /// Releases the installed licence for transfer. The licence is kept in the audit log
    /// and its identifier is remembered in the anchor, so the copies released here cannot
    /// be installed again.
    /// </summary>
    public async Task<ActivationRequest> ReleaseForRehostAsync(
        LicenseCustomer organization,
        string version,
        string computerName,
        string actor,
        CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var now = _time.GetUtcNow();
            var state = _state!;
            // Held means verified, bound to this installation and machine, and not already
            // released.
            var held = state.Licences.Where(l => l is { Verified: not null, BindingProblem: null, Released: false }).ToList();
            var current = LicenseEvaluator.Evaluate(state.Licences, state.Anchor, now).License;
            // The licence in effect is preferred. When none is in effect, the most recently issued
            // held licence is carried instead.
            var released = held.FirstOrDefault(l => l.Verified!.LicenseId == current?.LicenseId)
                ?? held.MaxBy(l => l.Verified!.Document.IssuedAt);
            if (released is null)
            {
                throw new LicenseException("license.none", LicenseMessages.For("license.none"));
            }
            // Every held identifier is released, not only the one carried in the request, so none
            // of them can be installed here again.
            var releasedIds = held.Select(l => l.Verified!.LicenseId).ToList();
            var anchor = state.Anchor with
            {
                ReleasedLicenseIds = state.Anchor.ReleasedLicenseIds.Concat(releasedIds).Distinct(StringComparer.Ordinal).ToList(),
            };

            var request = new ActivationRequest
            {
                Kind = "rehost",
                RequestId = ActivationRequest.NewRequestId(now),
                CreatedAt = now,
                InstallationId = _installation.InstallationId,
                MachineBinding = MachineBindings.Create(_installation.InstallationId, _machine),
                Organization = organization,
                ZennoZoVersion = version,
                ComputerName = computerName,
                HighestObservedUtc = anchor.HighestObservedUtc,
                CurrentLicenseId = released.Verified!.LicenseId,
                // The whole file, verbatim: the source administrator removes
                // this machine from the account.
                ReleasedLicense = Convert.ToBase64String(released.Stored.FileBytes),
                ReleasedAt = now,
            };
            await _audit.WriteAsync(
                actor,
                "license.released",
                new { request.RequestId, releaseLicenceId = releasedIds, currentLicenseId = request.CurrentLicenseId },
                ct);
            await CommitAsync(anchor, state.Anchors, now, ct);
            return request;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ===== History and evidence =====

    /// <summary>Every licence ever handed to this installation, newest first.</summary>
    public IReadOnlyList<LicenseHistoryItem> History()
    {
        var state = _state ?? EnsureInitialized();
        var now = _time.GetUtcNow();
        // Only a bound, verified licence whose identifier matches the one in effect is flagged as
        // in effect.
        var inEffect = LicenseEvaluator.Evaluate(state.Licences, state.Anchor, now).License?.LicenseId;
        return state.Licences
            .OrderByDescending(l => l.Stored.Seq)
            .Select(l => new LicenseHistoryItem(
                l.Stored.Seq,
                l.Stored.LicenseId,
                l.Stored.InstalledAt,
                l.Stored.InstalledBy,
                l.Stored.DocumentSha256,
                l.Stored.KeyId,
                l.Verified?.Document,
                l.ErrorCode is not null ? LicenseMessages.For(l.ErrorCode) : l.BindingProblem is not null ? LicenseMessages.For(l.BindingProblem) : null,
                l.Released,
                l.Verified is not null && l.Verified.LicenseId == inEffect && l.BindingProblem is null))
            .ToList();
    }

    /// <summary>The original file of a stored licence, for the export of its proof.</summary>
    public async Task<StoredLicense?> FindStoredAsync(long seq, CancellationToken ct = default)
    {
        // Read from the repository rather than the cached state, so it works before start-up. It
        // returns null when no stored row has this seq.
        var stored = await _repository.ListAsync(ct);
        return stored.FirstOrDefault(l => l.Seq == seq);
    }

    /// <summary>Verifies every stored licence against today's clock-independent rules.</summary>
    private async Task<IReadOnlyList<LoadedLicense>> LoadLicencesAsync(LicenseAnchor anchor, CancellationToken ct)
    {
        var result = new List<LoadedLicense>();
        foreach (var stored in await _repository.ListAsync(ct))
        {
            VerifiedLicense? verified = null;
            string? problem = null;
            string? bindingProblem = null;
            try
            {
                var same = LicenseVerifier.Verify(stored.FileBytes, _trust);
                // The stored columns are cross-checked against a fresh reading of the file bytes.
                // Any disagreement is reported as a bad signature, even though the file itself
                // verified.
                if (same.DocumentSha256 != stored.DocumentSha256
                    || !same.DocumentBytes.AsSpan().SequenceEqual(stored.Document)
                    || same.Signature != stored.Signature
                    || same.LicenseId != stored.LicenseId)
                {
                    problem = "license.bad_signature";
                }
                else
                {
                    verified = same;
                }
            }
            catch (LicenseException stale)
            {
                // The verifier's code is kept, so history shows why a licence that once installed
                // no longer verifies.
                problem = stale.Code;
            }
            if (verified is not null)
            {
                if (!SameInstallation(verified.Document.InstallationId))
                {
                    bindingProblem = "license.other_installation";
                }
                else if (!MachineBindings.Matches(verified.Document.MachineBinding, _installation.InstallationId, _machine))
                {
                    bindingProblem = "license.other_machine";
                }
            }
            result.Add(new LoadedLicense(
                stored,
                verified,
                problem,
                bindingProblem,
                anchor.ReleasedLicenseIds.Contains(stored.LicenseId, StringComparer.Ordinal)));
        }
        return result;
    }

    /// <summary>The installation a licence carries, compared allowing for formatting.</summary>
    private bool SameInstallation(string licensed) =>
        Guid.TryParse(licensed, out var licensedId)
        && Guid.TryParse(_installation.InstallationId, out var ours)
        && licensedId == ours;

    // ===== Anchor replicas =====

    /// <summary>
    /// Reads every replica and merges what they keep. Each replica's own status is kept
    /// for the evidence report; a replica that disagrees is repaired with the merged
    /// value when it is next written.
    /// </summary>
    private async Task<(LicenseAnchor Anchor, IReadOnlyList<AnchorReport> Reports)> ReadAnchorsAsync(
        LicenseAnchor? inMemory, CancellationToken ct)
    {
        // The in-memory anchor goes into the merge alongside every replica, and it is null at
        // start-up.
        var found = new List<LicenseAnchor?> { inMemory };
        var reports = new List<AnchorReport>();
        foreach (var store in _stores)
        {
            string? text;
            try
            {
                text = await store.ReadAsync(ct);
            }
            catch (Exception exn) when (exn is not OperationCanceledException)
            {
                text = null;
            }
            var (status, anchor) = ProtectedLicenseState.Read(text, MachineKey);
            reports.Add(new AnchorReport(store.Name, status));
            found.Add(anchor);
            // HashSet.Add returns false for a store already reported, so the audit write happens
            // once per store per process.
            if (status == AnchorReadStatus.Tampered && _tamperReported.Add(store.Name))
            {
                // Once per process: a machine with a hand-edited file must not spend it
                // filling the log with the same finding every few seconds.
                await _audit.WriteAsync(SystemActor, "license.state_tampered", new { store = store.Name }, ct);
            }
        }
        return (LicenseAnchor.Merge(found), reports);
    }

    /// <summary>Writes every replica that will accept a write; a failure is retried next tick.</summary>
    private async Task PersistAsync(LicenseAnchor anchor, CancellationToken ct)
    {
        // One protected text is written to every store, so every replica, including any that
        // disagreed before, ends up holding the merged value.
        var text = ProtectedLicenseState.Protect(anchor);
        foreach (var store in _stores)
        {
            try
            {
                await store.WriteAsync(text, ct);
            }
            catch (Exception exn) when (exn is not OperationCanceledException)
            {
                // A damaged replica must not take the others down.
            }
        }
    }

    private sealed record State(
        IReadOnlyList<LoadedLicense> Licences,
        LicenseAnchor Anchor,
        IReadOnlyList<AnchorReport> Anchors);
}
