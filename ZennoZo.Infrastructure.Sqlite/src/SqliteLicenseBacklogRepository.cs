/*
 * Stores licence module periods and held operations in SQLite. Each method leases its own
 * connection and disposes it on return. Modules, reasons and statuses are written as text codes
 * and parsed back on read. A row whose module code no longer parses is skipped rather than failing
 * the read. Backlog items move one way only: HoldAsync inserts an item once and DecideAsync
 * changes it once, and both report through the affected-row count whether anything changed.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.External;
using ZennoZo.Licensing;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// SQLite implementation of <see cref="ILicenseBacklogRepository"/> over the v23 tables
/// LicenseModulePeriods and LicenseBacklog. Modules are stored by their licence code, reasons and
/// statuses by their names in upper snake case, as the tables' CHECK constraints name them.
/// </summary>
public sealed class SqliteLicenseBacklogRepository : ILicenseBacklogRepository
{
    /// <summary>
    /// ReadAsync reads columns by index in this order, 0 OperationId through 8 DecisionReason, and
    /// HoldAsync binds its values in the same order, so moving a column means changing all three.
    /// </summary>
    private const string Columns = "OperationId, Module, Reason, EventAt, HeldAt, Status, DecidedAt, DecidedBy, DecisionReason";
    private readonly SqliteDatabase _db;

    public SqliteLicenseBacklogRepository(SqliteDatabase db) => _db = db;

    public async Task<IReadOnlyList<LicenseModulePeriod>> ListPeriodsAsync(CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command("SELECT Module, Licensed, FromAt, UntilAt FROM LicenseModulePeriods ORDER BY Module, FromAt;");
        var result = new List<LicenseModulePeriod>();
        await using var r = await command.ExecuteReaderAsync(ct);
        // A row with an unknown module code is dropped; FromAt is read with .Value, so a null
        // FromAt throws.
        while (await r.ReadAsync(ct))
            if (LicenseFeatures.TryParse(r.GetString(0), out var module))
                result.Add(new LicenseModulePeriod(module, r.GetInt32(1) != 0, SqliteDatabase.ReadDate(r, 2)!.Value, SqliteDatabase.ReadDate(r, 3)));
        return result;
    }

    /// <summary>
    /// Closes the module's open period at <paramref name="at"/> (the only update the table allows)
    /// and opens the new one from <paramref name="from"/>, in one transaction.
    /// </summary>
    public Task OpenPeriodAsync(LicenseFeature module, bool licensed, DateTimeOffset from, DateTimeOffset at,
        CancellationToken ct = default) =>
        _db.InTransactionAsync(async () =>
        {
            await using var lease = await _db.LeaseAsync(ct);
            // The close must run before the insert: done the other way round, the UntilAt IS NULL
            // filter would also close the period just opened. With no open period the update
            // touches nothing and the insert still runs.
            await using var close = lease.Command("UPDATE LicenseModulePeriods SET UntilAt = $at WHERE Module = $m AND UntilAt IS NULL;");
            close.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
            close.Parameters.AddWithValue("$m", LicenseFeatures.Code(module));
            await close.ExecuteNonQueryAsync(ct);
            await using var open = lease.Command("INSERT INTO LicenseModulePeriods (Module, Licensed, FromAt, UntilAt) VALUES ($m, $licensed, $from, NULL);");
            open.Parameters.AddWithValue("$m", LicenseFeatures.Code(module));
            // Licensed is stored as 1 or 0 and read back as any non-zero value.
            open.Parameters.AddWithValue("$licensed", licensed ? 1 : 0);
            open.Parameters.AddWithValue("$from", SqliteDatabase.ToDb(from));
            await open.ExecuteNonQueryAsync(ct);
        }, ct);

    /// <summary>
    /// An operation already in the backlog is left as it is and gives false.
    /// </summary>
    public async Task<bool> HoldAsync(LicenseBacklogItem item, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // ON CONFLICT DO NOTHING makes a second hold of the same operation affect zero rows, which
        // becomes false below; the existing row keeps its status and decision.
        await using var command = lease.Command(
            $"INSERT INTO LicenseBacklog ({Columns}) VALUES ($id, $m, $reason, $eventAt, $heldAt, $status, $decidedAt, $by, $why) " +
            "ON CONFLICT (OperationId) DO NOTHING;");
        command.Parameters.AddWithValue("$id", item.OperationId.ToString());
        command.Parameters.AddWithValue("$m", LicenseFeatures.Code(item.Module));
        command.Parameters.AddWithValue("$reason", Code(item.Reason));
        command.Parameters.AddWithValue("$eventAt", SqliteDatabase.ToDb(item.EventAt));
        command.Parameters.AddWithValue("$heldAt", SqliteDatabase.ToDb(item.HeldAt));
        command.Parameters.AddWithValue("$status", Code(item.Status));
        command.Parameters.AddWithValue("$decidedAt", SqliteDatabase.ToDb(item.DecidedAt));
        command.Parameters.AddWithValue("$by", SqliteDatabase.ToDb(item.DecidedBy));
        command.Parameters.AddWithValue("$why", SqliteDatabase.ToDb(item.DecisionReason));
        return await command.ExecuteNonQueryAsync(ct) == 1;
    }

    public async Task<LicenseBacklogItem?> FindAsync(Guid operationId, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command($"SELECT {Columns} FROM LicenseBacklog WHERE OperationId = $id;");
        command.Parameters.AddWithValue("$id", operationId.ToString());
        // Gives null both when no row exists and when the row's module code no longer parses,
        // since ReadAsync skips such rows.
        return (await ReadAsync(command, ct)).FirstOrDefault();
    }

    public async Task<IReadOnlyList<LicenseBacklogItem>> ListAsync(LicenseFeature? module = null, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command(
            $"SELECT {Columns} FROM LicenseBacklog WHERE ($m IS NULL OR Module = $m) ORDER BY HeldAt, OperationId;");
        command.Parameters.AddWithValue("$m", SqliteDatabase.ToDb(module is { } m ? LicenseFeatures.Code(m) : null));
        return await ReadAsync(command, ct);
    }

    public async Task<IReadOnlySet<Guid>> HeldIdsAsync(CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // Only items still HELD; decided items drop out of this set.
        await using var command = lease.Command("SELECT OperationId FROM LicenseBacklog WHERE Status = $held;");
        command.Parameters.AddWithValue("$held", Code(LicenseBacklogStatus.Held));
        var result = new HashSet<Guid>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(Guid.Parse(r.GetString(0)));
        return result;
    }

    /// <summary>
    /// Only a held item is decided; an item decided before gives false.
    /// </summary>
    public async Task<bool> DecideAsync(Guid operationId, LicenseBacklogStatus decision, DateTimeOffset at, string by,
        string? reason, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // The Status = HELD condition lets a decision happen only once: a second call, or an
        // unknown id, updates no rows and gives false, and the two cases are not told apart.
        await using var command = lease.Command(
            "UPDATE LicenseBacklog SET Status = $status, DecidedAt = $at, DecidedBy = $by, DecisionReason = $why " +
            "WHERE OperationId = $id AND Status = $held;");
        command.Parameters.AddWithValue("$status", Code(decision));
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
        command.Parameters.AddWithValue("$by", by);
        command.Parameters.AddWithValue("$why", SqliteDatabase.ToDb(reason));
        command.Parameters.AddWithValue("$id", operationId.ToString());
        command.Parameters.AddWithValue("$held", Code(LicenseBacklogStatus.Held));
        return await command.ExecuteNonQueryAsync(ct) == 1;
    }

    private static async Task<IReadOnlyList<LicenseBacklogItem>> ReadAsync(SqliteCommand command, CancellationToken ct)
    {
        var result = new List<LicenseBacklogItem>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            if (LicenseFeatures.TryParse(r.GetString(1), out var module))
                result.Add(new LicenseBacklogItem(Guid.Parse(r.GetString(0)), module,
                    Parse<LicenseBacklogReason>(r.GetString(2)), SqliteDatabase.ReadDate(r, 3)!.Value, SqliteDatabase.ReadDate(r, 4)!.Value,
                    Parse<LicenseBacklogStatus>(r.GetString(5)), SqliteDatabase.ReadDate(r, 6), SqliteDatabase.ReadString(r, 7),
                    SqliteDatabase.ReadString(r, 8)));
        return result;
    }

    /// <summary>PlannedUnlicensed is stored as "PLANNED_UNLICENSED", Held as "HELD".</summary>
    private static string Code<T>(T value) where T : struct, Enum =>
        JsonNamingPolicy.SnakeCaseUpper.ConvertName(value.ToString());

    /// <summary>
    /// Reverses Code by dropping underscores and matching without regard to case:
    /// "PLANNED_UNLICENSED" becomes "PLANNEDUNLICENSED", which matches PlannedUnlicensed; an
    /// unknown name makes Enum.Parse throw ArgumentException.
    /// </summary>
    private static T Parse<T>(string code) where T : struct, Enum =>
        Enum.Parse<T>(code.Replace("_", ""), ignoreCase: true);
}
