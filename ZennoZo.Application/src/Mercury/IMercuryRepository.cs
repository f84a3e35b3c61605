/*
 * Persists Mercury exchange data: stock entry versions, lots and their links, incoming and
 * outgoing documents, allocations, outbound plans, shipment snapshots, dispositions, application
 * records, product links and reconciliation runs. Stock entries and snapshots are kept as version
 * chains, so readers choose either the current version or the whole chain. Every single-item
 * lookup here has a nullable result.
 */
using global::ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

public interface IMercuryRepository
{
    /// <summary>Новая версия записи. False, если версия с таким номером уже есть (гонка двух подключённых машин).</summary>
    Task<bool> RecordStockEntryAsync(MercuryStockEntry entry, string source, CancellationToken ct = default);
    /// <summary>
    /// Takes a string guid, unlike the Guid keys elsewhere. A null result may only mean nothing has
    /// been synchronized yet, the same caution the version chain comment gives.
    /// </summary>
    Task<MercuryStockEntry?> CurrentStockEntryAsync(string guid, CancellationToken ct = default);

    /// <summary>Текущая версия каждой записи одним запросом.</summary>
    Task<IReadOnlyList<MercuryStockEntry>> CurrentStockEntriesAsync(CancellationToken ct = default);

    /// <summary>Вся цепочка версий записи. Пустая — не равно «не существует»: синхронизация могла ещё не выполняться.</summary>
    Task<IReadOnlyList<MercuryStockEntry>> StockEntryVersionsAsync(string guid, CancellationToken ct = default);

    /// <summary>
    /// Lots use Guid keys. Their tie to string-keyed stock entries is kept as separate
    /// MercuryLotLink records through LinkAsync and ListLinksAsync.
    /// </summary>
    Task InsertLotAsync(ZennoZoLot lot, CancellationToken ct = default);
    Task<ZennoZoLot?> FindLotAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ZennoZoLot>> ListLotsAsync(Guid? productId = null, CancellationToken ct = default);

    Task<MercuryLotLink> LinkAsync(MercuryLotLink link, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryLotLink>> ListLinksAsync(CancellationToken ct = default);

    /// <summary>
    /// Incoming documents are found by Guid id or by string uuid. A first write goes through
    /// InsertIncomingAsync, which returns a bool; later changes go through UpdateIncomingAsync.
    /// </summary>
    Task<bool> InsertIncomingAsync(MercuryIncomingDocument document, CancellationToken ct = default);
    Task UpdateIncomingAsync(MercuryIncomingDocument document, CancellationToken ct = default);
    Task<MercuryIncomingDocument?> FindIncomingAsync(Guid id, CancellationToken ct = default);
    Task<MercuryIncomingDocument?> FindIncomingByUuidAsync(string uuid, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryIncomingDocument>> ListIncomingAsync(Guid? taskId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Allocations are addressed by the pair of subject id and consignment, and
    /// SetAllocationOperationAsync ties that group to one operation id.
    /// </summary>
    Task InsertAllocationsAsync(IReadOnlyList<MercuryAllocation> allocations, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryAllocation>> ListAllocationsAsync(Guid? subjectId = null, string? consignment = null,
        CancellationToken ct = default);
    Task SetAllocationOperationAsync(Guid subjectId, string consignment, Guid operationId,
        CancellationToken ct = default);

    /// <summary>Удаление только нефиксированных распределений.</summary>
    Task DeleteUnfrozenAllocationsAsync(Guid subjectId, string consignment, CancellationToken ct = default);

    /// <summary>
    /// Outbound plans are found by shipment id plus a consignment string, the same kind of key
    /// allocations use.
    /// </summary>
    Task SaveOutboundPlanAsync(MercuryOutboundPlan plan, CancellationToken ct = default);
    Task<MercuryOutboundPlan?> FindOutboundPlanAsync(Guid shipmentId, string consignment, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryOutboundPlan>> ListOutboundPlansAsync(Guid? shipmentId = null, CancellationToken ct = default);

    Task<bool> InsertOutgoingAsync(MercuryOutgoingDocument document, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryOutgoingDocument>> ListOutgoingAsync(Guid? subjectId = null,
        CancellationToken ct = default);

    /// <summary>Версия снимка накапливается, а не переписывается.</summary>
    Task<bool> InsertSnapshotAsync(MercuryShipmentSnapshot snapshot, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryShipmentSnapshot>> ListSnapshotsAsync(Guid shipmentId, CancellationToken ct = default);

    /// <summary>
    /// Identifies one snapshot version by shipment id and revision, and records when, by whom, of
    /// what kind and why it was discarded.
    /// </summary>
    Task DiscardSnapshotAsync(Guid shipmentId, int revision, DateTimeOffset at, string by, string kind,
        string reason, CancellationToken ct = default);

    Task InsertDispositionAsync(MercuryDisposition disposition, CancellationToken ct = default);
    Task<MercuryDisposition?> FindDispositionAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryDisposition>> ListDispositionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Запись о ПРИНЯТИИ запроса системой — не об исходе запроса к Меркурию.
    /// </summary>
    Task RecordApplicationAsync(MercuryApplicationRecord record, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryApplicationRecord>> ListApplicationsAsync(Guid? operationId = null,
        CancellationToken ct = default);

    Task SaveProductLinkAsync(MercuryProductLink link, CancellationToken ct = default);
    Task<IReadOnlyList<MercuryProductLink>> ListProductLinksAsync(CancellationToken ct = default);

    /// <summary>
    /// Reconciliation runs are inserted and only the latest is read back, which can be null.
    /// </summary>
    Task InsertReconciliationAsync(MercuryReconciliationRun run, CancellationToken ct = default);
    Task<MercuryReconciliationRun?> LatestReconciliationAsync(CancellationToken ct = default);
}
