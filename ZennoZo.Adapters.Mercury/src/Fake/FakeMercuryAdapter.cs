using System.Security.Cryptography;
using System.Text;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Mercury;
using ZennoZo.Application.Regulation;
using ZennoZo.Application.Signing;
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Adapters.Mercury.Fake;

/// <summary>
/// In-process demo/test adapter for the Mercury Agent scenario.
///
/// It executes the same semantics the live adapter would: incoming VSD creates a journal
/// record, outgoing consignments decrease source journal records and create slave VSDs, withdrawal
/// voids the VSD and returns its volume in a new journal version, inventory replaces journal volumes.
/// Journal versions are immutable — every operation appends a new version rather than mutating an
/// existing one.
/// </summary>
public sealed class FakeMercuryAdapter : IMercuryAdapter
{
    public const string ProviderName = "fake";

    /// <summary>
    /// All registers, counters and the fault queue are read and changed only under this lock,
    /// including the diagnostic properties updated during submission.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The key is the StockEntryGuid, matched case-insensitively. The list holds every version in
    /// order, and the last item is always the current balance. Versions are appended, never
    /// replaced.
    /// </summary>
    private readonly Dictionary<string, List<MercuryStockEntry>> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MercuryVetDocument> _documents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Application ids are matched ordinally, unlike journal and certificate keys.
    /// </summary>
    private readonly Dictionary<string, (MercuryApplicationOutcome Outcome, int PollsLeft)> _applications = new(StringComparer.Ordinal);
    private readonly Queue<Fault> _faults = new();
    private readonly Func<MercurySettings> _settings;
    private readonly IClock _clock;
    private int _ids;

    // ------------------------------------------------------------- diagnostics
    /// <summary>Polls a submitted application before its result appears. 0 for immediate.</summary>
    public int ProcessingPolls { get; set; } = 1;
    /// <summary>Number of submissions attempted — lets tests prove a retry did not happen by accident.</summary>
    public int Submissions { get; private set; }
    /// <summary>Number of submissions actually applied to the fake register.</summary>
    public int Applied { get; private set; }
    /// <summary>Makes the whole adapter behave as if unreachable.</summary>
    public RegulatoryError? Down { get; set; }

    public string System => "mercury";
    public string Provider => ProviderName;

    public bool IsConfigured
    {
        get
        {
            var settings = _settings();
            // The adapter counts as configured only when the fake provider is selected, a business
            // entity is set and at least one enterprise is listed.
            return settings.Provider.Equals(ProviderName, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(settings.BusinessEntityGuid)
                && settings.EnterpriseGuids.Count > 0;
        }
    }

    public IReadOnlyList<string> Capabilities { get; } =
    [
        "applications",
        "incoming-vsd",
        "outgoing-vsd",
        "stock-entries",
        "inventory",
    ];

    public FakeMercuryAdapter(Func<MercurySettings> settings, IClock clock)
    {
        _settings = settings;
        _clock = clock;
    }

    /// <summary>
    /// The id is the prefix, a four-digit counter and a GUID, cut to 36 characters. For example,
    /// "app-0001-" is 9 characters, so 27 characters of the GUID remain. The counter is shared with
    /// the certificate numbers, so values can skip.
    /// </summary>
    private string NewId(string prefix) => $"{prefix}{Interlocked.Increment(ref _ids):D4}-{Guid.NewGuid():D}"[..36];

    /// <summary>A fresh GUID, for documents seeded by tests.</summary>
    public static string NewGuid() => Guid.NewGuid().ToString("D");

    /// <summary>The same value in every process, so a product keeps its GUIDs across restarts.</summary>
    private static string StableHash(string text) =>
        BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToString("x8");

    // --------------------------------------------------------------- faults

    /// <summary>
    /// Causes the next submission to fail.
    ///  * <paramref name="apply"/> = false — request lost, register unchanged;
    ///  * <paramref name="apply"/> = true  — applied, answer lost: the transport case
    ///    that must not become a second write-off.
    /// </summary>
    public void FailNextSubmit(RegulatoryError error, bool apply = false)
    {
        lock (_gate) _faults.Enqueue(new Fault(error, apply));
    }

    /// <summary>Seeds an incoming ВСД as though found in the sender's outgoing register.</summary>
    public MercuryVetDocument SeedIncoming(
        MercuryParty supplier,
        string recipientEnterpriseGuid,
        string productName,
        string? gtin,
        decimal quantity,
        string unit,
        DateOnly? expiryDate = null,
        DateOnly? productionDate = null,
        string? batchId = null,
        string? waybillNumber = null,
        string? productItemGuid = null)
    {
        var settings = _settings();
        var document = new MercuryVetDocument(
            Uuid: NewGuid(),
            Type: MercuryVetDocumentType.Incoming,
            Status: MercuryVetDocumentStatus.Confirmed,
            Number: $"ВСД-{Interlocked.Increment(ref _ids):D5}",
            IssueDate: DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime),
            Consignor: supplier,
            Consignee: new MercuryParty(settings.OrganizationName, settings.BusinessEntityGuid, settings.Inn, recipientEnterpriseGuid),
            ProductGuid: "product-" + StableHash(gtin ?? productName),
            SubProductGuid: "subproduct-" + StableHash(gtin ?? productName),
            ProductItemGuid: productItemGuid ?? (gtin is null ? null : "item-" + gtin),
            ProductItemGtin: gtin,
            ProductName: productName,
            Volume: quantity,
            Unit: unit,
            UnitGuid: null,
            ProductionDate: productionDate,
            ExpiryDate: expiryDate,
            BatchId: batchId,
            WaybillNumber: waybillNumber,
            WaybillDate: DateOnly.FromDateTime(_clock.UtcNow.UtcDateTime),
            SourceStockEntryGuid: null,
            GoodsTravel: true);

        lock (_gate) _documents[document.Uuid] = document;
        return document;
    }

    /// <summary>Overrides a journal record's balance — a controlled change outside Agent work.</summary>
    public MercuryStockEntry SetVolume(string guid, decimal volume)
    {
        lock (_gate)
        {
            // The latest version must exist; an unknown guid throws. The new version id makes
            // earlier applications citing the old version fail with MERC24009.
            var previous = _entries[guid][^1];
            var next = previous with
            {
                StockEntryUuid = NewGuid(),
                Quantity = volume,
                UpdatedAt = _clock.UtcNow,
                Status = volume > 0 ? MercuryStockEntryStatus.Active : MercuryStockEntryStatus.Consumed,
            };
            _entries[guid].Add(next);
            return next;
        }
    }

    public IReadOnlyList<MercuryVetDocument> Documents
    {
        // The result is a snapshot copy, so callers can enumerate it while the register keeps
        // changing.
        get { lock (_gate) return _documents.Values.ToList(); }
    }

    public IReadOnlyList<MercuryVetDocument> OutgoingDocuments =>
        Documents.Where(d => d.Type == MercuryVetDocumentType.Outgoing).ToList();

    /// <summary>Every version of a journal record — newest last.</summary>
    public IReadOnlyList<MercuryStockEntry> Versions(string guid)
    {
        // An unknown guid gives an empty list rather than an error.
        lock (_gate) return _entries.TryGetValue(guid, out var versions) ? versions.ToList() : [];
    }

    // ----------------------------------------------------------------- adapter

    public Task<ConnectionTestResult> TestConnectionAsync(CancellationToken ct = default)
    {
        var settings = _settings();
        var checks = new List<DiagnosticCheck>
        {
            new("provider", "Демо-Меркурий внутри Агента (без сети)", true),
            new("business-entity", "Хозяйствующий субъект указан", !string.IsNullOrWhiteSpace(settings.BusinessEntityGuid)),
            new("enterprises", $"Площадки: {settings.EnterpriseGuids.Count}", settings.EnterpriseGuids.Count > 0),
        };
        // An outage takes precedence over configuration errors in the reported result, while the
        // individual checks are still listed.
        var error = Down ?? (IsConfigured
            ? null
            : RegulatoryError.NotConfigured(System, "Демо-Меркурий: укажите хозяйствующий субъект и площадку."));
        return Task.FromResult(new ConnectionTestResult(
            System, Provider, error is null, _clock.UtcNow, Capabilities,
            new Dictionary<string, string> { ["operator"] = "встроенный демо-Меркурий (без сети)" },
            error, checks));
    }

    public Task<RegulatoryResult<MercuryApplicationTicket>> SubmitApplicationAsync(
        MercurySubmission submission, CancellationToken ct = default)
    {
        lock (_gate)
        {
            Submissions++;
            if (Down is { } down) return Task.FromResult<RegulatoryResult<MercuryApplicationTicket>>(down);
            // A fault is consumed only when the adapter is not down. Outage submissions still
            // count in Submissions but leave queued faults in place for the next reachable call.
            var fault = _faults.Count > 0 ? _faults.Dequeue() : null;

            // The request was lost before the exchange: nothing was applied, nothing to report.
            if (fault is { Apply: false }) return Task.FromResult<RegulatoryResult<MercuryApplicationTicket>>(fault.Error);

            // The exchange may have completed even though its answer did not survive the route.
            var applicationId = NewId("app-");
            // With an apply-true fault, the register changes and the outcome is stored under a
            // fresh id. The caller gets only the error, marked MayHaveBeenApplied, so a retry must
            // not write the stock off a second time.
            var outcome = Apply(applicationId, submission);
            // The poll count is captured at submission. Changing ProcessingPolls later does not
            // affect applications already held.
            _applications[applicationId] = (outcome, ProcessingPolls);
            if (fault is not null)
                return Task.FromResult<RegulatoryResult<MercuryApplicationTicket>>(fault.Error with { MayHaveBeenApplied = true });

            return Task.FromResult<RegulatoryResult<MercuryApplicationTicket>>(
                new MercuryApplicationTicket(applicationId, MercuryApplicationStatus.Accepted));
        }
    }

    public Task<RegulatoryResult<MercuryApplicationOutcome>> ReceiveApplicationResultAsync(
        string applicationId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (Down is { } down) return Task.FromResult<RegulatoryResult<MercuryApplicationOutcome>>(down);
            if (!_applications.TryGetValue(applicationId, out var held))
                return Task.FromResult<RegulatoryResult<MercuryApplicationOutcome>>(
                    new RegulatoryError(RegulatoryErrorKind.Refused, "APPLICATION_NOT_FOUND",
                        "Заявка не найдена (applicationNotFoundFault)") { System = System });

            // With ProcessingPolls = 1, the first poll answers InProcess and the second returns
            // the stored outcome. With 0, the outcome comes back at once.
            if (held.PollsLeft > 0)
            {
                _applications[applicationId] = (held.Outcome, held.PollsLeft - 1);
                // An InProcess answer carries no entries, documents or errors, so a caller cannot
                // act on results that are not yet final.
                return Task.FromResult<RegulatoryResult<MercuryApplicationOutcome>>(held.Outcome with
                {
                    Status = MercuryApplicationStatus.InProcess,
                    StockEntries = [],
                    VetDocuments = [],
                    Errors = [],
                });
            }
            // A finished outcome stays stored, so repeated polls return the same result and do not
            // apply anything again.
            return Task.FromResult<RegulatoryResult<MercuryApplicationOutcome>>(held.Outcome);
        }
    }

    public Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListIncomingVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default) =>
        Query<IReadOnlyList<MercuryVetDocument>>(() => _documents.Values
            .Where(d => d.Type == MercuryVetDocumentType.Incoming && string.Equals(d.Consignee.EnterpriseGuid, enterpriseGuid, StringComparison.OrdinalIgnoreCase)
                        && IssuedSince(d, since))
            .ToList());

    public Task<RegulatoryResult<IReadOnlyList<MercuryVetDocument>>> ListOutgoingVetDocumentsAsync(
        string enterpriseGuid, DateTimeOffset since, CancellationToken ct = default) =>
        Query<IReadOnlyList<MercuryVetDocument>>(() => _documents.Values
            .Where(d => d.Type == MercuryVetDocumentType.Outgoing && string.Equals(d.Consignor.EnterpriseGuid, enterpriseGuid, StringComparison.OrdinalIgnoreCase)
                        && IssuedSince(d, since))
            .ToList());

    public Task<RegulatoryResult<MercuryVetDocument>> GetVetDocumentAsync(
        string uuid, string enterpriseGuid, CancellationToken ct = default) =>
        Query(() => _documents.GetValueOrDefault(uuid)!, "Ветеринарный документ не найден.");

    public Task<RegulatoryResult<MercuryStockEntry>> GetStockEntryAsync(
        string guid, string enterpriseGuid, CancellationToken ct = default) =>
        Query(() => _entries.TryGetValue(guid, out var versions) ? versions[^1] : null!,
            "Запись журнала не найдена.");

    public Task<RegulatoryResult<IReadOnlyList<MercuryStockEntry>>> ListStockEntriesAsync(
        string enterpriseGuid, CancellationToken ct = default) =>
        Query<IReadOnlyList<MercuryStockEntry>>(() => _entries.Values.Select(v => v[^1])
            .Where(e => e.Status == MercuryStockEntryStatus.Active && e.Quantity > 0
                        && string.Equals(e.EnterpriseGuid, enterpriseGuid, StringComparison.OrdinalIgnoreCase))
            .ToList());

    /// <summary>A read; with <paramref name="notFound"/>, nothing found answers MERC24008 as the register does.</summary>
    private Task<RegulatoryResult<T>> Query<T>(Func<T> read, string? notFound = null)
    {
        lock (_gate)
        {
            // An outage fails every query before any register is read.
            if (Down is { } down) return Task.FromResult(RegulatoryResult<T>.Fail(down));
            var value = read();
            if (value is null && notFound is not null)
                return Task.FromResult(RegulatoryResult<T>.Fail(
                    new RegulatoryError(RegulatoryErrorKind.Refused, "MERC24008", notFound) { System = System }));
            return Task.FromResult(RegulatoryResult<T>.Ok(value));
        }
    }

    /// <summary>Documents issued on or after the day of <paramref name="since"/>; one without a date always counts.</summary>
    private static bool IssuedSince(MercuryVetDocument d, DateTimeOffset since) =>
        d.IssueDate is not { } issued || issued >= DateOnly.FromDateTime(since.UtcDateTime);

    // -------------------------------------------------------------- semantics

    private static MercuryApplicationError Error(string code, string message) => new(code, message);

    private MercuryApplicationOutcome Rejected(string id, params MercuryApplicationError[] errors) =>
        new(id, MercuryApplicationStatus.Rejected, [], [], errors);

    private MercuryApplicationOutcome Apply(string id, MercurySubmission submission)
    {
        // This counts every applied submission, including ones the register then rejects.
        Applied++;
        var now = _clock.UtcNow;

        // Any application kind not matched above is read as an inventory.
        switch (VetIsApplicationXml.KindOf(submission.ApplicationData))
        {
            case MercuryApplicationKind.ProcessIncomingConsignment:
                return ApplyIncoming(id, VetIsApplicationXml.ReadIncoming(submission.ApplicationData), now);
            case MercuryApplicationKind.PrepareOutgoingConsignment:
                return ApplyOutgoing(id, VetIsApplicationXml.ReadOutgoing(submission.ApplicationData), now);
            case MercuryApplicationKind.WithdrawVetDocument:
                return ApplyWithdraw(id, VetIsApplicationXml.ReadWithdraw(submission.ApplicationData), now);
            default:
                return ApplyInventory(id, VetIsApplicationXml.ReadInventory(submission.ApplicationData), now);
        }
    }

    private MercuryApplicationOutcome ApplyIncoming(string id, MercuryIncomingRequest request, DateTimeOffset now)
    {
        if (!_documents.TryGetValue(request.VetDocumentUuid, out var document))
            return Rejected(id, Error("MERC24008", "Ветеринарный документ не найден."));
        if (document.Status != MercuryVetDocumentStatus.Confirmed)
            return Rejected(id, Error("MERC14105", $"Ветеринарный документ в статусе {document.Status} — погасить нельзя."));

        // The stock entry takes the volume from the request, not from the certificate, so
        // accepting less than was shipped is possible.
        _documents[document.Uuid] = document with { Status = MercuryVetDocumentStatus.Utilized };

        var entry = new MercuryStockEntry(
            EnterpriseGuid: request.Consignee.EnterpriseGuid ?? "",
            StockEntryGuid: NewGuid(),
            StockEntryUuid: NewGuid(),
            ProductGuid: document.ProductGuid,
            SubProductGuid: document.SubProductGuid,
            ProductItemGuid: document.ProductItemGuid,
            Quantity: request.Volume,
            Unit: document.Unit,
            ProductionDate: document.ProductionDate,
            ExpiryDate: document.ExpiryDate,
            SourceVetDocumentGuid: null,
            SourceVetDocumentUuid: document.Uuid,
            Status: MercuryStockEntryStatus.Active,
            UpdatedAt: now,
            EntryNumber: $"№{_entries.Count + 1}",
            BatchId: document.BatchId,
            ProductName: document.ProductName,
            UnitGuid: document.UnitGuid,
            CreatedAt: now);
        // A new record starts its own version list. StockEntryGuid stays fixed across versions,
        // and StockEntryUuid identifies each version.
        _entries[entry.StockEntryGuid] = [entry];

        return new MercuryApplicationOutcome(id, MercuryApplicationStatus.Completed,
            [entry], [_documents[document.Uuid]], []);
    }

    private MercuryApplicationOutcome ApplyOutgoing(string id, MercuryOutgoingRequest request, DateTimeOffset now)
    {
        // Validate every consignment against actual balances before changing anything — an
        // application is atomic, so a partial write-off must never survive a rejection.
        var errors = new List<MercuryApplicationError>();
        var claimed = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var consignment in request.Consignments)
        {
            // A missing record and a closed record both produce the not-found error. A record
            // shipped down to zero can no longer be a source.
            if (!_entries.TryGetValue(consignment.SourceGuid, out var versions) || versions[^1].Status != MercuryStockEntryStatus.Active)
            {
                errors.Add(Error("MERC24008", $"Запись журнала {consignment.SourceGuid} не найдена."));
                continue;
            }
            // A stale version id means the balance changed since the caller read it, for example
            // through SetVolume or an inventory, so the request is refused rather than applied to
            // an unseen balance.
            if (!string.Equals(versions[^1].StockEntryUuid, consignment.SourceUuid, StringComparison.OrdinalIgnoreCase))
                errors.Add(Error("MERC24009", $"Указана неактуальная версия записи журнала {consignment.SourceGuid}."));
            // Consignments from one source are summed, so together they cannot exceed its balance.
            else if ((claimed[consignment.SourceGuid] = claimed.GetValueOrDefault(consignment.SourceGuid) + consignment.Volume) > versions[^1].Quantity)
                errors.Add(Error("MERC24091", $"Объём {claimed[consignment.SourceGuid]} больше остатка {versions[^1].Quantity}."));
        }
        // Every error is reported together, and nothing has been changed at this point.
        if (errors.Count > 0) return Rejected(id, [.. errors]);

        var entries = new List<MercuryStockEntry>();
        var documents = new List<MercuryVetDocument>();
        foreach (var consignment in request.Consignments)
        {
            var source = _entries[consignment.SourceGuid][^1];
            // A remainder of zero closes the record. For example, 10 on hand minus 10 shipped
            // leaves 0, status Consumed.
            var remainder = source.Quantity - consignment.Volume;
            var next = source with
            {
                StockEntryUuid = NewGuid(),
                Quantity = remainder,
                UpdatedAt = now,
                Status = remainder > 0 ? MercuryStockEntryStatus.Active : MercuryStockEntryStatus.Consumed,
            };
            _entries[consignment.SourceGuid].Add(next);
            entries.Add(next);

            var vsd = new MercuryVetDocument(
                Uuid: NewGuid(),
                Type: MercuryVetDocumentType.Outgoing,
                Status: MercuryVetDocumentStatus.Confirmed,
                Number: $"ВСД-{Interlocked.Increment(ref _ids):D5}",
                IssueDate: DateOnly.FromDateTime(now.UtcDateTime),
                Consignor: request.Consignor,
                Consignee: request.Consignee,
                ProductGuid: source.ProductGuid,
                SubProductGuid: source.SubProductGuid,
                ProductItemGuid: source.ProductItemGuid,
                ProductItemGtin: null,
                ProductName: source.ProductName ?? "",
                Volume: consignment.Volume,
                Unit: source.Unit,
                UnitGuid: source.UnitGuid,
                ProductionDate: source.ProductionDate,
                ExpiryDate: source.ExpiryDate,
                BatchId: source.BatchId,
                WaybillNumber: request.WaybillNumber,
                WaybillDate: request.WaybillDate,
                SourceStockEntryGuid: consignment.SourceGuid,
                GoodsTravel: request.TransactionType != MercuryTransactionType.OwnerChangeWithoutTransport);
            _documents[vsd.Uuid] = vsd;
            documents.Add(vsd);
        }
        return new MercuryApplicationOutcome(id, MercuryApplicationStatus.Completed, entries, documents, []);
    }

    private MercuryApplicationOutcome ApplyWithdraw(string id, MercuryWithdrawRequest request, DateTimeOffset now)
    {
        if (!_documents.TryGetValue(request.VetDocumentUuid, out var document))
            return Rejected(id, Error("MERC24008", "Ветеринарный документ не найден."));
        // Only outgoing certificates still Confirmed can be voided. A second
        // withdrawal of the same certificate is rejected.
        if (document.Type != MercuryVetDocumentType.Outgoing || document.Status != MercuryVetDocumentStatus.Confirmed)
            return Rejected(id, Error("MERC14105", $"Ветеринарный документ в статусе {document.Status} — аннулировать нельзя."));

        _documents[document.Uuid] = document with { Status = MercuryVetDocumentStatus.Withdrawn };

        // The volume is returned to the source journal record.
        var entries = new List<MercuryStockEntry>();
        // The certificate volume is added to the latest version, and the record is confirmed again
        // even if the shipment had closed it. For example, 0 Consumed plus 10 voided gives 10
        // Active. A certificate with no source record is voided without restoring stock.
        if (document.SourceStockEntryGuid is { } sourceGuid && _entries.TryGetValue(sourceGuid, out var versions))
        {
            var restored = versions[^1] with
            {
                StockEntryUuid = NewGuid(),
                Quantity = versions[^1].Quantity + document.Volume,
                UpdatedAt = now,
                Status = MercuryStockEntryStatus.Active,
            };
            versions.Add(restored);
            entries.Add(restored);
        }

        return new MercuryApplicationOutcome(id, MercuryApplicationStatus.Completed,
            entries, [_documents[document.Uuid]], []);
    }

    private MercuryApplicationOutcome ApplyInventory(string id, MercuryInventoryRequest request, DateTimeOffset now)
    {
        var errors = new List<MercuryApplicationError>();
        foreach (var entry in request.Entries)
        {
            // Inventory checks only that the version is current, not its status, so a closed
            // record can be given a new balance and reopened.
            if (!_entries.TryGetValue(entry.Guid, out var versions)
                || !string.Equals(versions[^1].StockEntryUuid, entry.Uuid, StringComparison.OrdinalIgnoreCase))
                errors.Add(Error("MERC24009", $"Указана неактуальная версия записи журнала {entry.Guid}."));
        }
        if (errors.Count > 0) return Rejected(id, [.. errors]);

        var entries = new List<MercuryStockEntry>();
        foreach (var change in request.Entries)
        {
            var current = _entries[change.Guid][^1];
            var next = current with
            {
                StockEntryUuid = NewGuid(),
                Quantity = change.NewVolume,
                UpdatedAt = now,
                Status = change.NewVolume > 0 ? MercuryStockEntryStatus.Active : MercuryStockEntryStatus.Consumed,
            };
            _entries[change.Guid].Add(next);
            // Records set to zero are closed and left out of the outcome, though their Consumed
            // version is still stored.
            if (change.NewVolume > 0) entries.Add(next);
        }
        return new MercuryApplicationOutcome(id, MercuryApplicationStatus.Completed, entries, [], []);
    }

    /// <summary>A failure the test arranges for the next submission: its error and what happens to the request.</summary>
    public sealed record Fault(RegulatoryError Error, bool Apply);
}
