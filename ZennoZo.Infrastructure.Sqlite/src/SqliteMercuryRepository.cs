/*
 * Persists the Mercury side of the stock model in SQLite: versioned stock entries, lots and their
 * links, incoming and outgoing vet documents, allocations, outbound plans, shipment snapshots,
 * dispositions, application records, product links and reconciliation runs. Every public method
 * goes through ExecAsync or QueryAsync, which lease a connection from the shared SqliteDatabase
 * for one command and release it before returning. Values are stored as text through paired
 * helpers (Code/Parse, Num, Day, G) whose write and read forms must stay in step. Several tables
 * keep the full record as a JSON Data column, with separate columns only for keys, filters and
 * ordering. Inserts that use ON CONFLICT DO NOTHING report through their bool result whether a row
 * was actually added.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Mercury;
using ZennoZo.Domain.Mercury;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteMercuryRepository : IMercuryRepository
{
    /// <summary>
    /// Serializer for the Data columns of stock entries and incoming documents and for
    /// reconciliation items. It writes camelCase property names and enums as their names rather
    /// than numbers. Rows already stored were written with these settings, and System.Text.Json
    /// matches property names case-sensitively by default, so changing the naming policy would
    /// leave properties of older rows unbound when they are read back.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Serializer used only for snapshot facts. It has no naming policy, so property names are
    /// written as declared, which differs from Json. Writing and reading facts must both use this
    /// instance, or property names will not match.
    /// </summary>
    internal static readonly JsonSerializerOptions FactsJson = new()
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Set only by the constructor. Every command leases its connection from this database per call
    /// rather than holding one open.
    /// </summary>
    private SqliteDatabase _db;

    public SqliteMercuryRepository(SqliteDatabase db) => _db = db;

    /// <summary>
    /// Turns an enum member into its stored code by converting the member name to upper snake case.
    /// For example, a member named ExpiryFirst becomes "EXPIRY_FIRST". Parse below must accept
    /// whatever this produces.
    /// </summary>
    private static string Code<T>(T value) where T : struct, Enum =>
        JsonNamingPolicy.SnakeCaseUpper.ConvertName(value.ToString());

    /// <summary>
    /// Reverses Code by dropping the underscores and matching case-insensitively: "EXPIRY_FIRST"
    /// becomes "EXPIRYFIRST", which matches ExpiryFirst. A code that matches no member makes
    /// Enum.Parse throw, so renaming an enum member breaks reads of rows stored under the old name.
    /// </summary>
    private static T Parse<T>(string code) where T : struct, Enum =>
        Enum.Parse<T>(code.Replace("_", ""), ignoreCase: true);

    /// <summary>
    /// Decimals are stored as invariant-culture text, so the separator is always '.' whatever the
    /// thread culture is. Text keeps the scale: 12.50m is written as "12.50" and reads back as
    /// 12.50m.
    /// </summary>
    private static string Num(decimal d) => d.ToString(CultureInfo.InvariantCulture);
    private static decimal Num(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Dates are stored as "yyyy-MM-dd" text, and a null date becomes SQL NULL. The reader overload
    /// below parses the exact same format and throws on any other.
    /// </summary>
    private static object Day(DateOnly? d) => d is null ? DBNull.Value : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private static DateOnly? Day(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : DateOnly.ParseExact(r.GetString(i), "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Guid.ToString() gives the lowercase hyphenated form. Filters such as "ProductId = $p"
    /// compare text, so every Guid column must be written in this same form or the equality tests
    /// will miss.
    /// </summary>
    private static object G(Guid? g) => g is null ? DBNull.Value : g.Value.ToString();
    private static Guid? G(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Guid.Parse(r.GetString(i));

    /// <summary>
    /// Runs one non-query command on a freshly leased connection and returns the affected row
    /// count. Callers rely on that count: "== 1" means the INSERT added a row, and 0 means ON
    /// CONFLICT DO NOTHING skipped it.
    /// </summary>
    private async Task<int> ExecAsync(string sql, Action<SqliteCommand> bind, CancellationToken ct)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var cmd = lease.Command(sql);
        bind(cmd);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Runs one query and reads every row into a list before returning. The reader, command and
    /// lease are disposed in reverse order of declaration, so the result must be fully materialised
    /// here, because nothing stays open for the caller.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, Action<SqliteCommand> bind, Func<SqliteDataReader, T> read, CancellationToken ct)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var cmd = lease.Command(sql);
        bind(cmd);
        var result = new List<T>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(read(r));
        return result;
    }

    /// <summary>
    /// Binder for queries that take no parameters.
    /// </summary>
    private static void None(SqliteCommand _) { }

    // =======================================================================
    //  Stock entries
    // =======================================================================

    public async Task<bool> RecordStockEntryAsync(MercuryStockEntry e, string source, CancellationToken ct = default) =>
        await ExecAsync("""
            INSERT INTO MercuryStockEntryVersions (EnterpriseGuid, StockEntryGuid, StockEntryUuid, ProductGuid, SubProductGuid, ProductItemGuid, Quantity, Unit,
                ProductionDate, ExpiryDate, SourceVetDocumentGuid, SourceVetDocumentUuid, Status, UpdatedAt, Data, Source, RecordedAt)
            VALUES ($ent, $guid, $uuid, $p, $sp, $pi, $q, $unit, $prod, $exp, $vg, $vu, $status, $upd, $data, $source, $at)
            ON CONFLICT (StockEntryGuid, StockEntryUuid, Status) DO NOTHING;
            """, c =>
        {
            // Only the identity, status and query columns are bound separately. The entry as a
            // whole goes into Data as JSON, and the readers rebuild the entry only from Data.
            c.Parameters.AddWithValue("$ent", e.EnterpriseGuid);
            c.Parameters.AddWithValue("$guid", e.StockEntryGuid);
            c.Parameters.AddWithValue("$uuid", e.StockEntryUuid);
            c.Parameters.AddWithValue("$p", SqliteDatabase.ToDb(e.ProductGuid));
            c.Parameters.AddWithValue("$sp", SqliteDatabase.ToDb(e.SubProductGuid));
            c.Parameters.AddWithValue("$pi", SqliteDatabase.ToDb(e.ProductItemGuid));
            c.Parameters.AddWithValue("$q", Num(e.Quantity));
            c.Parameters.AddWithValue("$unit", e.Unit);
            c.Parameters.AddWithValue("$prod", Day(e.ProductionDate));
            c.Parameters.AddWithValue("$exp", Day(e.ExpiryDate));
            c.Parameters.AddWithValue("$vg", SqliteDatabase.ToDb(e.SourceVetDocumentGuid));
            c.Parameters.AddWithValue("$vu", SqliteDatabase.ToDb(e.SourceVetDocumentUuid));
            // Status is part of the conflict key (StockEntryGuid, StockEntryUuid, Status). Seeing
            // the same entry again with an unchanged uuid and status adds nothing and returns
            // false, while a change of either adds a new version row and returns true.
            c.Parameters.AddWithValue("$status", Code(e.Status));
            c.Parameters.AddWithValue("$upd", SqliteDatabase.ToDb(e.UpdatedAt));
            c.Parameters.AddWithValue("$data", JsonSerializer.Serialize(e, Json));
            c.Parameters.AddWithValue("$source", source);
            // RecordedAt is this process's UTC clock at insert time, not a value taken from the
            // entry.
            c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(DateTimeOffset.UtcNow));
        }, ct) == 1;

    /// <summary>
    /// Row reader shared by the stock entry queries. It expects Data as column 0 and never reads
    /// the other columns.
    /// </summary>
    private static MercuryStockEntry Entry(SqliteDataReader r) => JsonSerializer.Deserialize<MercuryStockEntry>(r.GetString(0), Json)!;

    /// <summary>
    /// Latest version of one entry: the row with the highest Seq for the guid. Returns null when
    /// the entry was never recorded.
    /// </summary>
    public async Task<MercuryStockEntry?> CurrentStockEntryAsync(string guid, CancellationToken ct = default) =>
        (await QueryAsync<MercuryStockEntry>(
            "SELECT Data FROM MercuryStockEntryVersions WHERE StockEntryGuid = $g ORDER BY Seq DESC LIMIT 1;",
            c => c.Parameters.AddWithValue("$g", guid), Entry, ct)).SingleOrDefault();

    // There is no status filter: callers that want "accepted" ask for it.
    public async Task<IReadOnlyList<MercuryStockEntry>> CurrentStockEntriesAsync(CancellationToken ct = default) =>
        await QueryAsync<MercuryStockEntry>("""
            SELECT v.Data FROM MercuryStockEntryVersions v
            WHERE v.Seq = (SELECT MAX(Seq) FROM MercuryStockEntryVersions x WHERE x.StockEntryGuid = v.StockEntryGuid) ORDER BY v.Seq;
            """, None, Entry, ct);

    /// <summary>
    /// Full history of one entry, oldest version first, including every status it passed through.
    /// </summary>
    public async Task<IReadOnlyList<MercuryStockEntry>> StockEntryVersionsAsync(string guid, CancellationToken ct = default) =>
        await QueryAsync<MercuryStockEntry>(
            "SELECT Data FROM MercuryStockEntryVersions WHERE StockEntryGuid = $g ORDER BY Seq;",
            c => c.Parameters.AddWithValue("$g", guid), Entry, ct);

    // =======================================================================
    //  Lots and links
    // =======================================================================

    public Task InsertLotAsync(ZennoZoLot lot, CancellationToken ct = default) =>
        ExecAsync("""
            INSERT INTO ZennoZoLots (Id, ProductId, LotNumber, ProductionDate, ExpiryDate, ReceivedAt, TaskId, LineNo, Unit)
            VALUES ($id, $p, $lot, $prod, $exp, $at, $task, $line, $unit);
            """, c =>
            {
                // Ids are written with G's text form so that FindLotAsync and the ProductId
                // filter, which bind the same form, can match them.
                c.Parameters.AddWithValue("$id", lot.Id.ToString());
                c.Parameters.AddWithValue("$p", lot.ProductId.ToString());
                c.Parameters.AddWithValue("$lot", SqliteDatabase.ToDb(lot.LotNumber));
                c.Parameters.AddWithValue("$prod", Day(lot.ProductionDate));
                c.Parameters.AddWithValue("$exp", Day(lot.ExpiryDate));
                c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(lot.ReceivedAt));
                c.Parameters.AddWithValue("$task", G(lot.TaskId));
                // Microsoft.Data.Sqlite needs DBNull.Value rather than null to store NULL, hence
                // the explicit branch here as in the helpers.
                c.Parameters.AddWithValue("$line", lot.LineNo is null ? DBNull.Value : lot.LineNo);
                c.Parameters.AddWithValue("$unit", SqliteDatabase.ToDb(lot.Unit));
            }, ct);

    /// <summary>
    /// Column ordinals must follow LotSelect exactly. ReceivedAt is read with "!.Value", so a row
    /// with a NULL ReceivedAt throws here instead of returning a lot.
    /// </summary>
    private static ZennoZoLot Lot(SqliteDataReader r) =>
        new(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), SqliteDatabase.ReadString(r, 2), Day(r, 3), Day(r, 4),
            SqliteDatabase.ReadDate(r, 5)!.Value, G(r, 6), r.IsDBNull(7) ? null : r.GetInt32(7), SqliteDatabase.ReadString(r, 8));

    private const string LotSelect =
        "SELECT Id, ProductId, LotNumber, ProductionDate, ExpiryDate, ReceivedAt, TaskId, LineNo, Unit FROM ZennoZoLots";

    public async Task<ZennoZoLot?> FindLotAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync(LotSelect + " WHERE Id = $id;", c => c.Parameters.AddWithValue("$id", id.ToString()), Lot, ct))
            .SingleOrDefault();

    /// <summary>
    /// A null productId binds NULL, which makes "$p IS NULL" true and returns every lot. The rowid
    /// tie-break keeps lots with the same ReceivedAt in insertion order.
    /// </summary>
    public async Task<IReadOnlyList<ZennoZoLot>> ListLotsAsync(Guid? productId = null, CancellationToken ct = default) =>
        await QueryAsync(LotSelect + " WHERE ($p IS NULL OR ProductId = $p) ORDER BY ReceivedAt, rowid;",
            c => c.Parameters.AddWithValue("$p", G(productId)), Lot, ct);

    /// <summary>
    /// At most one link per stock entry: the first writer wins and later links for the same guid
    /// are skipped silently. The returned link may therefore name a different lot than the one
    /// passed in, and callers can compare LotId to detect that.
    /// </summary>
    public async Task<MercuryLotLink> LinkAsync(MercuryLotLink link, CancellationToken ct = default)
    {
        await ExecAsync("""
            INSERT INTO MercuryLotLinks (StockEntryGuid, LotId, Source, LinkedAt, LinkedBy) VALUES ($g, $lot, $source, $at, $by)
            ON CONFLICT (StockEntryGuid) DO NOTHING;
            """, c =>
        {
            c.Parameters.AddWithValue("$g", link.StockEntryGuid);
            c.Parameters.AddWithValue("$lot", link.LotId.ToString());
            c.Parameters.AddWithValue("$source", link.Source);
            c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(link.LinkedAt));
            c.Parameters.AddWithValue("$by", link.LinkedBy);
        }, ct);
        // Return what is actually stored, which on a race may be the other writer's row.
        return (await ListLinksAsync(ct)).Single(l => l.StockEntryGuid == link.StockEntryGuid);
    }

    /// <summary>
    /// Links come back in LinkedAt order, with rowid breaking ties by insertion order. LinkAsync
    /// searches this whole list for the one guid it just wrote.
    /// </summary>
    public async Task<IReadOnlyList<MercuryLotLink>> ListLinksAsync(CancellationToken ct = default) =>
        await QueryAsync("SELECT StockEntryGuid, LotId, Source, LinkedAt, LinkedBy FROM MercuryLotLinks ORDER BY LinkedAt, rowid;",
            None,
            r => new MercuryLotLink(r.GetString(0), Guid.Parse(r.GetString(1)), r.GetString(2), SqliteDatabase.ReadDate(r, 3)!.Value, r.GetString(4)), ct);

    // =======================================================================
    //  VSD mirror
    // =======================================================================

    public async Task<bool> InsertIncomingAsync(MercuryIncomingDocument d, CancellationToken ct = default) =>
        await ExecAsync("""
            INSERT INTO MercuryIncomingDocuments (Id, VetDocumentUuid, TaskId, MatchState, OperationId, Data, ReceivedAt, UpdatedAt)
            VALUES ($id, $uuid, $task, $state, $op, $data, $at, $upd) ON CONFLICT (VetDocumentUuid) DO NOTHING;
            """, c => BindIncoming(c, d), ct) == 1;

    /// <summary>
    /// The UPDATE does not reference $uuid or $at, so VetDocumentUuid and ReceivedAt keep the
    /// values from the first insert even though BindIncoming binds them.
    /// </summary>
    public Task UpdateIncomingAsync(MercuryIncomingDocument d, CancellationToken ct = default) =>
        ExecAsync("""
            UPDATE MercuryIncomingDocuments SET TaskId = $task, MatchState = $state, OperationId = $op, Data = $data, UpdatedAt = $upd WHERE Id = $id;
            """, c => BindIncoming(c, d), ct);

    /// <summary>
    /// Shared by insert and update so both write the same columns from the same record. TaskId,
    /// MatchState and OperationId are copies of fields in Data, kept as columns for filtering, and
    /// they stay consistent only because every write goes through here.
    /// </summary>
    private static void BindIncoming(SqliteCommand c, MercuryIncomingDocument d)
    {
        c.Parameters.AddWithValue("$id", d.Id.ToString());
        c.Parameters.AddWithValue("$uuid", d.Document.Uuid);
        c.Parameters.AddWithValue("$task", G(d.TaskId));
        c.Parameters.AddWithValue("$state", Code(d.MatchState));
        c.Parameters.AddWithValue("$op", G(d.OperationId));
        c.Parameters.AddWithValue("$data", JsonSerializer.Serialize(d, Json));
        c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(d.ReceivedAt));
        // A document that was never updated gets UpdatedAt equal to ReceivedAt rather than NULL.
        c.Parameters.AddWithValue("$upd", SqliteDatabase.ToDb(d.UpdatedAt ?? d.ReceivedAt));
    }

    /// <summary>
    /// Incoming documents are rebuilt only from the Data JSON, never from the filter columns.
    /// </summary>
    private static MercuryIncomingDocument Incoming(SqliteDataReader r) => JsonSerializer.Deserialize<MercuryIncomingDocument>(r.GetString(0), Json)!;

    public async Task<MercuryIncomingDocument?> FindIncomingAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync("SELECT Data FROM MercuryIncomingDocuments WHERE Id = $id;", c => c.Parameters.AddWithValue("$id", id.ToString()), Incoming, ct))
        .SingleOrDefault();

    /// <summary>
    /// VetDocumentUuid is the conflict key used by InsertIncomingAsync, so at most one row can
    /// match.
    /// </summary>
    public async Task<MercuryIncomingDocument?> FindIncomingByUuidAsync(string uuid, CancellationToken ct = default) =>
        (await QueryAsync("SELECT Data FROM MercuryIncomingDocuments WHERE VetDocumentUuid = $u;", c => c.Parameters.AddWithValue("$u", uuid), Incoming, ct))
        .SingleOrDefault();

    /// <summary>
    /// A null taskId lists all documents. Ordering is by ReceivedAt with rowid breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<MercuryIncomingDocument>> ListIncomingAsync(Guid? taskId = null, CancellationToken ct = default) =>
        await QueryAsync("SELECT Data FROM MercuryIncomingDocuments WHERE ($t IS NULL OR TaskId = $t) ORDER BY ReceivedAt, rowid;",
            c => c.Parameters.AddWithValue("$t", G(taskId)), Incoming, ct);

    // =======================================================================
    //  Allocations
    // =======================================================================

    public async Task InsertAllocationsAsync(IReadOnlyList<MercuryAllocation> allocations, CancellationToken ct = default)
    {
        // Each allocation is inserted by its own ExecAsync call with its own lease, and no
        // transaction is opened here.
        foreach (var a in allocations)
            await ExecAsync("""
                INSERT INTO MercuryAllocations (Id, SubjectId, Consignment, LineNo, ProductId, LotId, StockEntryGuid, StockEntryUuid, Quantity, Unit, Policy,
                    AllocatedAt, AllocatedBy, ExpiryDate, OperationId)
                VALUES ($id, $s, $c, $line, $p, $lot, $g, $u, $q, $unit, $policy, $at, $by, $exp, $op);
                """, c =>
            {
                c.Parameters.AddWithValue("$id", a.Id.ToString());
                c.Parameters.AddWithValue("$s", a.SubjectId.ToString());
                c.Parameters.AddWithValue("$c", a.Consignment);
                c.Parameters.AddWithValue("$line", a.LineNo);
                c.Parameters.AddWithValue("$p", a.ProductId.ToString());
                c.Parameters.AddWithValue("$lot", a.ZennoZoLotId.ToString());
                c.Parameters.AddWithValue("$g", a.MercuryStockEntryGuid);
                c.Parameters.AddWithValue("$u", a.MercuryStockEntryUuid);
                c.Parameters.AddWithValue("$q", Num(a.AllocatedQuantity));
                c.Parameters.AddWithValue("$unit", a.Unit);
                // The policy is stored as its Code text, and ListAllocationsAsync turns it back
                // into the enum with Parse.
                c.Parameters.AddWithValue("$policy", Code(a.PolicyUsed));
                c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(a.AllocatedAt));
                c.Parameters.AddWithValue("$by", a.AllocatedBy);
                c.Parameters.AddWithValue("$exp", Day(a.ExpiryDate));
                c.Parameters.AddWithValue("$op", G(a.OperationId));
            }, ct);
    }

    /// <summary>
    /// Either filter may be null independently. Null subjectId with consignment "A" returns the
    /// allocations for consignment "A" under every subject.
    /// </summary>
    public async Task<IReadOnlyList<MercuryAllocation>> ListAllocationsAsync(Guid? subjectId = null, string? consignment = null, CancellationToken ct = default) =>
        await QueryAsync("""
            SELECT Id, SubjectId, Consignment, LineNo, ProductId, LotId, StockEntryGuid, StockEntryUuid, Quantity, Unit, Policy, AllocatedAt, AllocatedBy, ExpiryDate, OperationId
            FROM MercuryAllocations WHERE ($s IS NULL OR SubjectId = $s) AND ($c IS NULL OR Consignment = $c) ORDER BY AllocatedAt, rowid;
            """, c => { c.Parameters.AddWithValue("$s", G(subjectId)); c.Parameters.AddWithValue("$c", SqliteDatabase.ToDb(consignment)); },
            r => new MercuryAllocation(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetString(2), r.GetInt32(3), Guid.Parse(r.GetString(4)),
                Guid.Parse(r.GetString(5)), r.GetString(6), r.GetString(7), Num(r.GetString(8)), r.GetString(9), Parse<MercuryAllocationPolicy>(r.GetString(10)),
                SqliteDatabase.ReadDate(r, 11)!.Value, r.GetString(12), Day(r, 13), G(r, 14)), ct);

    /// <summary>
    /// Stamps the operation only on allocations that have none yet. Once set, an OperationId is not
    /// overwritten by later calls. Those rows are also what DeleteUnfrozenAllocationsAsync leaves
    /// alone.
    /// </summary>
    public Task SetAllocationOperationAsync(Guid subjectId, string consignment, Guid operationId, CancellationToken ct = default) =>
        ExecAsync("UPDATE MercuryAllocations SET OperationId = $op WHERE SubjectId = $s AND Consignment = $c AND OperationId IS NULL;",
            c =>
            {
                c.Parameters.AddWithValue("$op", operationId.ToString());
                c.Parameters.AddWithValue("$s", subjectId.ToString());
                c.Parameters.AddWithValue("$c", consignment);
            }, ct);

    // Re-choosing while the plan is still a draft: the old claim is a previous answer to the same
    // question, and keeping both would count the same stock twice.
    public Task DeleteUnfrozenAllocationsAsync(Guid subjectId, string consignment, CancellationToken ct = default) =>
        ExecAsync("DELETE FROM MercuryAllocations WHERE SubjectId = $s AND Consignment = $c AND OperationId IS NULL;",
            c =>
            {
                // Rows with an OperationId are not matched, so allocations already tied to an
                // operation survive a re-choice.
                c.Parameters.AddWithValue("$s", subjectId.ToString());
                c.Parameters.AddWithValue("$c", consignment);
            }, ct);

    // =======================================================================
    //  Plans, documents, snapshots
    // =======================================================================

    public Task SaveOutboundPlanAsync(MercuryOutboundPlan p, CancellationToken ct = default) =>
        ExecAsync("""
            INSERT INTO MercuryOutboundPlans (ShipmentId, Consignment, State, Note, Policy, TransactionType, OperationId, UpdatedAt)
            VALUES ($s, $c, $state, $note, $policy, $type, $op, $at)
            ON CONFLICT (ShipmentId, Consignment) DO UPDATE SET State = excluded.State, Note = excluded.Note, Policy = excluded.Policy,
                TransactionType = excluded.TransactionType, OperationId = COALESCE(MercuryOutboundPlans.OperationId, excluded.OperationId), UpdatedAt = excluded.UpdatedAt;
            """, c =>
        {
            // Upsert keyed on (ShipmentId, Consignment). State, Note, Policy, TransactionType and
            // UpdatedAt take the new values, but COALESCE keeps an OperationId once stored. If the
            // stored value is A, saving with null or with B leaves A. If it is null, saving with B
            // stores B.
            c.Parameters.AddWithValue("$s", p.ShipmentId.ToString());
            c.Parameters.AddWithValue("$c", p.Consignment);
            c.Parameters.AddWithValue("$state", p.State);
            c.Parameters.AddWithValue("$note", p.Note);
            // A null policy or transaction type is stored as NULL, and Plan reads NULL back as
            // null before calling Parse.
            c.Parameters.AddWithValue("$policy", p.Policy is null ? DBNull.Value : Code(p.Policy.Value));
            c.Parameters.AddWithValue("$type", p.TransactionType is null ? DBNull.Value : Code(p.TransactionType.Value));
            c.Parameters.AddWithValue("$op", G(p.OperationId));
            c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(p.UpdatedAt));
        }, ct);

    /// <summary>
    /// Ordinals follow PlanSelect. Policy and TransactionType are parsed from their Code text, and
    /// UpdatedAt must be non-null.
    /// </summary>
    private static MercuryOutboundPlan Plan(SqliteDataReader r) => new(Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3),
        r.IsDBNull(4) ? null : Parse<MercuryAllocationPolicy>(r.GetString(4)),
        r.IsDBNull(5) ? null : Parse<MercuryTransactionType>(r.GetString(5)), G(r, 6), SqliteDatabase.ReadDate(r, 7)!.Value);

    private const string PlanSelect =
        "SELECT ShipmentId, Consignment, State, Note, Policy, TransactionType, OperationId, UpdatedAt FROM MercuryOutboundPlans";

    public async Task<MercuryOutboundPlan?> FindOutboundPlanAsync(Guid shipmentId, string consignment, CancellationToken ct = default) =>
        (await QueryAsync(PlanSelect + " WHERE ShipmentId = $s AND Consignment = $c;",
            c => { c.Parameters.AddWithValue("$s", shipmentId.ToString()); c.Parameters.AddWithValue("$c", consignment); }, Plan, ct)).SingleOrDefault();

    /// <summary>
    /// Newest first by UpdatedAt. There is no rowid tie-break, so plans with equal UpdatedAt come
    /// back in no guaranteed order.
    /// </summary>
    public async Task<IReadOnlyList<MercuryOutboundPlan>> ListOutboundPlansAsync(Guid? shipmentId = null, CancellationToken ct = default) =>
        await QueryAsync(PlanSelect + " WHERE ($s IS NULL OR ShipmentId = $s) ORDER BY UpdatedAt DESC;",
            c => c.Parameters.AddWithValue("$s", G(shipmentId)), Plan, ct);

    /// <summary>
    /// Deduplicated on Uuid: recording the same outgoing document again returns false and leaves
    /// the first row unchanged.
    /// </summary>
    public async Task<bool> InsertOutgoingAsync(MercuryOutgoingDocument d, CancellationToken ct = default) =>
        await ExecAsync("""
            INSERT INTO MercuryOutgoingDocuments (Uuid, SubjectId, Consignment, OperationId, ApplicationId, Number, SourceStockEntryGuid, Volume, Unit, Status, RecordedAt)
            VALUES ($u, $s, $c, $op, $app, $n, $g, $v, $unit, $status, $at) ON CONFLICT (Uuid) DO NOTHING;
            """, c =>
        {
            c.Parameters.AddWithValue("$u", d.Uuid);
            c.Parameters.AddWithValue("$s", d.SubjectId.ToString());
            c.Parameters.AddWithValue("$c", d.Consignment);
            c.Parameters.AddWithValue("$op", d.OperationId.ToString());
            c.Parameters.AddWithValue("$app", SqliteDatabase.ToDb(d.ApplicationId));
            c.Parameters.AddWithValue("$n", SqliteDatabase.ToDb(d.Number));
            c.Parameters.AddWithValue("$g", SqliteDatabase.ToDb(d.SourceStockEntryGuid));
            c.Parameters.AddWithValue("$v", Num(d.Volume));
            c.Parameters.AddWithValue("$unit", d.Unit);
            c.Parameters.AddWithValue("$status", d.Status);
            c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(d.RecordedAt));
        }, ct) == 1;

    /// <summary>
    /// A null subjectId lists every outgoing document, in RecordedAt order with rowid breaking
    /// ties.
    /// </summary>
    public async Task<IReadOnlyList<MercuryOutgoingDocument>> ListOutgoingAsync(Guid? subjectId = null, CancellationToken ct = default) =>
        await QueryAsync("""
            SELECT Uuid, SubjectId, Consignment, OperationId, ApplicationId, Number, SourceStockEntryGuid, Volume, Unit, Status, RecordedAt
            FROM MercuryOutgoingDocuments WHERE ($s IS NULL OR SubjectId = $s) ORDER BY RecordedAt, rowid;
            """, c => c.Parameters.AddWithValue("$s", G(subjectId)),
            r => new MercuryOutgoingDocument(r.GetString(0), Guid.Parse(r.GetString(1)), r.GetString(2), Guid.Parse(r.GetString(3)),
                SqliteDatabase.ReadString(r, 4), SqliteDatabase.ReadString(r, 5), SqliteDatabase.ReadString(r, 6), Num(r.GetString(7)),
                r.GetString(8), r.GetString(9), SqliteDatabase.ReadDate(r, 10)!.Value), ct);

    /// <summary>
    /// Returns true only when a new (ShipmentId, Revision) row is written. A repeated revision hits
    /// ON CONFLICT and returns false. Any other constraint failure, SQLite result code 19
    /// (SQLITE_CONSTRAINT), is also turned into false instead of an exception.
    /// </summary>
    public async Task<bool> InsertSnapshotAsync(MercuryShipmentSnapshot s, CancellationToken ct = default)
    {
        try
        {
            return await ExecAsync("""
                INSERT INTO MercuryShipmentSnapshots (ShipmentId, Revision, Facts, FactsSha256, FrozenAt, FrozenBy)
                VALUES ($s, $r, $f, $sha, $at, $by) ON CONFLICT (ShipmentId, Revision) DO NOTHING;
                """, c =>
            {
                c.Parameters.AddWithValue("$s", s.ShipmentId.ToString());
                c.Parameters.AddWithValue("$r", s.Revision);
                // Facts are serialized with FactsJson, and ListSnapshotsAsync must read them with
                // the same options. FactsSha256 is stored as supplied and is not computed here.
                c.Parameters.AddWithValue("$f", JsonSerializer.Serialize(s.Facts, FactsJson));
                c.Parameters.AddWithValue("$sha", s.FactsSha256);
                c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(s.FrozenAt));
                c.Parameters.AddWithValue("$by", s.FrozenBy);
            }, ct) == 1;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { return false; }
    }

    /// <summary>
    /// Returns every revision of the shipment, discarded ones included, in ascending revision
    /// order. The last four fields are null for a revision that was never discarded.
    /// </summary>
    public async Task<IReadOnlyList<MercuryShipmentSnapshot>> ListSnapshotsAsync(Guid shipmentId, CancellationToken ct = default) =>
        await QueryAsync("""
            SELECT ShipmentId, Revision, Facts, FactsSha256, FrozenAt, FrozenBy, DiscardedAt, DiscardedBy, DiscardKind, DiscardReason
            FROM MercuryShipmentSnapshots WHERE ShipmentId = $s ORDER BY Revision;
            """, c => c.Parameters.AddWithValue("$s", shipmentId.ToString()),
            r => new MercuryShipmentSnapshot(Guid.Parse(r.GetString(0)), r.GetInt32(1), JsonSerializer.Deserialize<PreDispatchFacts>(r.GetString(2), FactsJson)!,
                r.GetString(3), SqliteDatabase.ReadDate(r, 4)!.Value, r.GetString(5), SqliteDatabase.ReadDate(r, 6), SqliteDatabase.ReadString(r, 7),
                SqliteDatabase.ReadString(r, 8), SqliteDatabase.ReadString(r, 9)), ct);

    /// <summary>
    /// "DiscardedAt IS NULL" makes the first discard final: a second call for the same revision, or
    /// a call for a revision that does not exist, updates nothing and raises no error.
    /// </summary>
    public Task DiscardSnapshotAsync(Guid shipmentId, int revision, DateTimeOffset at, string by, string kind, string reason, CancellationToken ct = default) =>
        ExecAsync("""
            UPDATE MercuryShipmentSnapshots SET DiscardedAt = $at, DiscardedBy = $by, DiscardKind = $k, DiscardReason = $why
            WHERE ShipmentId = $s AND Revision = $r AND DiscardedAt IS NULL;
            """, c =>
        {
            c.Parameters.AddWithValue("$s", shipmentId.ToString());
            c.Parameters.AddWithValue("$r", revision);
            c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
            c.Parameters.AddWithValue("$by", by);
            c.Parameters.AddWithValue("$k", kind);
            c.Parameters.AddWithValue("$why", reason);
        }, ct);

    // =======================================================================
    //  Dispositions and applications
    // =======================================================================

    public Task InsertDispositionAsync(MercuryDisposition d, CancellationToken ct = default) =>
        ExecAsync("""
            INSERT INTO MercuryDispositions (Id, Kind, ProductId, ProductName, Quantity, Unit, Reason, LotId, StockEntryGuid, OccurredAt, CreatedBy, CreatedAt)
            VALUES ($id, $kind, $p, $name, $q, $unit, $reason, $lot, $g, $at, $by, $created);
            """, c =>
            {
                // Kind is stored as its Code text and read back through
                // Parse<MercuryDispositionKind>, so renaming a kind member breaks older rows.
                c.Parameters.AddWithValue("$id", d.Id.ToString());
                c.Parameters.AddWithValue("$kind", Code(d.Kind));
                c.Parameters.AddWithValue("$p", d.ProductId.ToString());
                c.Parameters.AddWithValue("$name", d.ProductName);
                c.Parameters.AddWithValue("$q", Num(d.Quantity));
                c.Parameters.AddWithValue("$unit", d.Unit);
                c.Parameters.AddWithValue("$reason", d.Reason);
                c.Parameters.AddWithValue("$lot", G(d.LotId));
                c.Parameters.AddWithValue("$g", SqliteDatabase.ToDb(d.StockEntryGuid));
                c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(d.OccurredAt));
                c.Parameters.AddWithValue("$by", d.CreatedBy);
                c.Parameters.AddWithValue("$created", SqliteDatabase.ToDb(d.CreatedAt));
            }, ct);

    /// <summary>
    /// Ordinals follow DispositionSelect. OccurredAt and CreatedAt must be non-null, while LotId
    /// and StockEntryGuid may be NULL.
    /// </summary>
    private static MercuryDisposition Disposition(SqliteDataReader r) => new(Guid.Parse(r.GetString(0)), Parse<MercuryDispositionKind>(r.GetString(1)),
        Guid.Parse(r.GetString(2)), r.GetString(3), Num(r.GetString(4)), r.GetString(5), r.GetString(6), G(r, 7), SqliteDatabase.ReadString(r, 8),
        SqliteDatabase.ReadDate(r, 9)!.Value, r.GetString(10), SqliteDatabase.ReadDate(r, 11)!.Value);

    private const string DispositionSelect = "SELECT Id, Kind, ProductId, ProductName, Quantity, Unit, Reason, LotId, StockEntryGuid, OccurredAt, CreatedBy, CreatedAt FROM MercuryDispositions";

    public async Task<MercuryDisposition?> FindDispositionAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync(DispositionSelect + " WHERE Id = $id;", c => c.Parameters.AddWithValue("$id", id.ToString()), Disposition, ct))
            .SingleOrDefault();

    /// <summary>
    /// Newest first by CreatedAt, with rowid DESC putting the later insert first among equal times.
    /// </summary>
    public async Task<IReadOnlyList<MercuryDisposition>> ListDispositionsAsync(CancellationToken ct = default) =>
        await QueryAsync(DispositionSelect + " ORDER BY CreatedAt DESC, rowid DESC;", None, Disposition, ct);

    /// <summary>
    /// Append-only: each call adds a row, with no conflict clause and no update of earlier records
    /// for the same application.
    /// </summary>
    public Task RecordApplicationAsync(MercuryApplicationRecord a, CancellationToken ct = default) =>
        ExecAsync("INSERT INTO MercuryApplications (ApplicationId, OperationId, Kind, Status, Result, Errors, RecordedAt) VALUES ($app, $op, $kind, $status, $result, $errors, $at);",
            c =>
            {
                c.Parameters.AddWithValue("$app", a.ApplicationId);
                c.Parameters.AddWithValue("$op", a.OperationId.ToString());
                c.Parameters.AddWithValue("$kind", a.Kind);
                c.Parameters.AddWithValue("$status", a.Status);
                c.Parameters.AddWithValue("$result", SqliteDatabase.ToDb(a.Result));
                c.Parameters.AddWithValue("$errors", SqliteDatabase.ToDb(a.Errors));
                c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(a.RecordedAt));
            }, ct);

    /// <summary>
    /// A null operationId returns all records. Ordering by Seq gives them in the order they were
    /// written.
    /// </summary>
    public async Task<IReadOnlyList<MercuryApplicationRecord>> ListApplicationsAsync(Guid? operationId = null, CancellationToken ct = default) =>
        await QueryAsync("SELECT ApplicationId, OperationId, Kind, Status, Result, Errors, RecordedAt FROM MercuryApplications WHERE ($op IS NULL OR OperationId = $op) ORDER BY Seq;",
            c => c.Parameters.AddWithValue("$op", G(operationId)),
            r => new MercuryApplicationRecord(r.GetString(0), Guid.Parse(r.GetString(1)), r.GetString(2), r.GetString(3),
                SqliteDatabase.ReadString(r, 4), SqliteDatabase.ReadString(r, 5), SqliteDatabase.ReadDate(r, 6)!.Value), ct);

    // =======================================================================
    //  Links, reconciliations
    // =======================================================================

    public Task SaveProductLinkAsync(MercuryProductLink l, CancellationToken ct = default) =>
        ExecAsync("""
            INSERT INTO MercuryProducts (ProductId, ProductGuid, SubProductGuid, ProductItemGuid, VolumePerUnit, Source, UpdatedAt)
            VALUES ($p, $pg, $sp, $pi, $f, $source, $at)
            ON CONFLICT (ProductId) DO UPDATE SET ProductGuid = excluded.ProductGuid, SubProductGuid = excluded.SubProductGuid,
                ProductItemGuid = excluded.ProductItemGuid, VolumePerUnit = excluded.VolumePerUnit, Source = excluded.Source, UpdatedAt = excluded.UpdatedAt;
            """, c =>
        {
            // Upsert by ProductId that overwrites every column, so a null guid or VolumePerUnit in
            // the new link clears the stored value rather than keeping the old one.
            c.Parameters.AddWithValue("$p", l.ProductId.ToString());
            c.Parameters.AddWithValue("$pg", SqliteDatabase.ToDb(l.ProductGuid));
            c.Parameters.AddWithValue("$sp", SqliteDatabase.ToDb(l.SubProductGuid));
            c.Parameters.AddWithValue("$pi", SqliteDatabase.ToDb(l.ProductItemGuid));
            c.Parameters.AddWithValue("$f", l.VolumePerUnit is null ? DBNull.Value : Num(l.VolumePerUnit.Value));
            c.Parameters.AddWithValue("$source", l.Source);
            c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(l.UpdatedAt));
        }, ct);

    /// <summary>
    /// There is no ORDER BY, so SQLite returns links in no guaranteed order.
    /// </summary>
    public async Task<IReadOnlyList<MercuryProductLink>> ListProductLinksAsync(CancellationToken ct = default) =>
        await QueryAsync("SELECT ProductId, ProductGuid, SubProductGuid, ProductItemGuid, VolumePerUnit, Source, UpdatedAt FROM MercuryProducts;",
            None,
            r => new MercuryProductLink(Guid.Parse(r.GetString(0)), SqliteDatabase.ReadString(r, 1), SqliteDatabase.ReadString(r, 2),
                SqliteDatabase.ReadString(r, 3), r.IsDBNull(4) ? null : Num(r.GetString(4)), r.GetString(5), SqliteDatabase.ReadDate(r, 6)!.Value), ct);

    public Task InsertReconciliationAsync(MercuryReconciliationRun run, CancellationToken ct = default) =>
        ExecAsync("INSERT INTO MercuryReconciliations (Id, At, By, Error, Items) VALUES ($id, $at, $by, $error, $items);",
            c =>
            {
                c.Parameters.AddWithValue("$id", run.Id.ToString());
                c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(run.At));
                c.Parameters.AddWithValue("$by", run.By);
                c.Parameters.AddWithValue("$error", SqliteDatabase.ToDb(run.Error));
                // Items are stored as one JSON array using Json, and LatestReconciliationAsync
                // deserializes them back into a list.
                c.Parameters.AddWithValue("$items", JsonSerializer.Serialize(run.Items, Json));
            }, ct);

    /// <summary>
    /// Takes the run with the latest At, with rowid DESC choosing the later insert on a tie. The
    /// constructor takes Items (column 4) before Error (column 3), so the argument order differs
    /// from the SELECT order. Returns null when no run has been recorded.
    /// </summary>
    public async Task<MercuryReconciliationRun?> LatestReconciliationAsync(CancellationToken ct = default) =>
        (await QueryAsync("SELECT Id, At, By, Error, Items FROM MercuryReconciliations ORDER BY At DESC, rowid DESC LIMIT 1;",
            None,
            r => new MercuryReconciliationRun(Guid.Parse(r.GetString(0)), SqliteDatabase.ReadDate(r, 1)!.Value, r.GetString(2),
                JsonSerializer.Deserialize<List<MercuryReconciliationItem>>(r.GetString(4), Json)!, SqliteDatabase.ReadString(r, 3)), ct)).SingleOrDefault();
}
