/*
 * Stores and reads cached 1C master data in SQLite: counterparties keyed by their 1C id, product
 * measures keyed by product Guid, and one supplier link per task Guid. Each method leases from the
 * shared SqliteDatabase and disposes its command and reader before it returns. Writes are upserts
 * stamped with the current UTC time, and passing null (or empty measures) to a setter deletes the
 * row instead. Decimals and dates are kept as invariant-culture text and parsed back on read. A
 * task supplier lookup reads the link row first, then loads the counterparty with a second query.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.OneC;
using ZennoZo.Domain.Catalog;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Cached 1C master data: counterparties, product measures, task suppliers.
/// </summary>
public sealed class SqliteOneCMasterDataRepository : IOneCMasterDataRepository
{
    /// <summary>
    /// Source of the leases that every method opens for the length of a single call.
    /// </summary>
    private SqliteDatabase db;

    /// <summary>
    /// The column order here fixes the reader indexes in QueryCounterpartiesAsync; callers append
    /// their own WHERE or ORDER BY clause and the closing semicolon.
    /// </summary>
    private const string SelectCounterparty =
        "SELECT OneCId, Name, Inn, Kpp, CountryCode, Address, EdoParticipantId, EtrnParticipantId FROM Counterparties";

    public SqliteOneCMasterDataRepository(SqliteDatabase db)
    {
        this.db = db;
    }

    /// <summary>
    /// ON CONFLICT (OneCId) requires a unique key on OneCId, so a second call with the same id
    /// replaces every other column with the incoming values rather than adding a row.
    /// </summary>
    public async Task UpsertCounterpartyAsync(Counterparty c, CancellationToken ct = default)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        await using SqliteCommand command = lease.Command("""
            INSERT INTO Counterparties (OneCId, Name, Inn, Kpp, CountryCode, Address, EdoParticipantId, EtrnParticipantId, UpdatedAt)
            VALUES ($id, $name, $inn, $kpp, $country, $address, $edo, $etrn, $at)
            ON CONFLICT (OneCId) DO UPDATE SET
                Name = excluded.Name, Inn = excluded.Inn, Kpp = excluded.Kpp, CountryCode = excluded.CountryCode,
                Address = excluded.Address, EdoParticipantId = excluded.EdoParticipantId,
                EtrnParticipantId = excluded.EtrnParticipantId, UpdatedAt = excluded.UpdatedAt;
            """);
        // OneCId and Name are bound directly, while the optional fields go through ToDb.
        command.Parameters.AddWithValue("$id", c.OneCId);
        command.Parameters.AddWithValue("$name", c.Name);
        command.Parameters.AddWithValue("$inn", SqliteDatabase.ToDb(c.Inn));
        command.Parameters.AddWithValue("$kpp", SqliteDatabase.ToDb(c.Kpp));
        command.Parameters.AddWithValue("$country", SqliteDatabase.ToDb(c.CountryCode));
        command.Parameters.AddWithValue("$address", SqliteDatabase.ToDb(c.Address));
        command.Parameters.AddWithValue("$edo", SqliteDatabase.ToDb(c.EdoParticipantId));
        command.Parameters.AddWithValue("$etrn", SqliteDatabase.ToDb(c.EtrnParticipantId));
        // UpdatedAt records when the row was written, not any time carried by the counterparty.
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// SingleOrDefault cannot see two rows here because OneCId is the upsert's conflict key; no
    /// match yields null.
    /// </summary>
    public async Task<Counterparty?> FindCounterpartyAsync(string oneCId, CancellationToken ct = default) =>
        (await QueryCounterpartiesAsync(SelectCounterparty + " WHERE OneCId = $p;", oneCId, ct)).SingleOrDefault();

    /// <summary>
    /// The SQL has no $p, so no parameter is passed.
    /// </summary>
    public Task<IReadOnlyList<Counterparty>> ListCounterpartiesAsync(CancellationToken ct = default) =>
        QueryCounterpartiesAsync(SelectCounterparty + " ORDER BY Name;", null, ct);

    /// <summary>
    /// Measures are written in full on each call; source is stored as given alongside them.
    /// </summary>
    public async Task SetProductMeasuresAsync(Guid productId, ProductMeasures? measures, string source, CancellationToken ct = default)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        // Null measures, or measures that IsEmpty reports as empty, remove the product's row
        // instead of storing an all-null record.
        if (measures is null || measures.IsEmpty)
        {
            await using SqliteCommand clear = lease.Command("DELETE FROM ProductMeasures WHERE ProductId = $id;");
            clear.Parameters.AddWithValue("$id", productId.ToString());
            await clear.ExecuteNonQueryAsync(ct);
            return;
        }

        await using SqliteCommand command = lease.Command("""
            INSERT INTO ProductMeasures (ProductId, UnitWeightKg, UnitVolumeM3, UnitsPerPackage, Source, UpdatedAt)
            VALUES ($id, $weight, $volume, $per, $source, $at)
            ON CONFLICT (ProductId) DO UPDATE SET
                UnitWeightKg = excluded.UnitWeightKg, UnitVolumeM3 = excluded.UnitVolumeM3,
                UnitsPerPackage = excluded.UnitsPerPackage, Source = excluded.Source, UpdatedAt = excluded.UpdatedAt;
            """);
        command.Parameters.AddWithValue("$id", productId.ToString());
        // Num writes each decimal as invariant text; for example 1.5m becomes "1.5" under any
        // current culture, so Dec can parse it back unchanged, and a null value becomes DBNull.
        command.Parameters.AddWithValue("$weight", Num(measures.UnitWeightKg));
        command.Parameters.AddWithValue("$volume", Num(measures.UnitVolumeM3));
        command.Parameters.AddWithValue("$per", Num(measures.UnitsPerPackage));
        command.Parameters.AddWithValue("$source", source);
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// ProductId is the conflict key, so the filtered dictionary holds zero or one entry.
    /// </summary>
    public async Task<ProductMeasures?> FindProductMeasuresAsync(Guid productId, CancellationToken ct = default) =>
        (await QueryMeasuresAsync("WHERE ProductId = $p", productId.ToString(), ct)).Values.SingleOrDefault();

    /// <summary>
    /// An empty clause selects the whole table.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, ProductMeasures>> ListProductMeasuresAsync(CancellationToken ct = default) =>
        QueryMeasuresAsync("", null, ct);

    public async Task SetTaskSupplierAsync(Guid taskId, TaskSupplier? supplier, CancellationToken ct = default)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        // A null supplier unlinks the task by deleting its row.
        if (supplier is null)
        {
            await using SqliteCommand clear = lease.Command("DELETE FROM TaskSuppliers WHERE TaskId = $id;");
            clear.Parameters.AddWithValue("$id", taskId.ToString());
            await clear.ExecuteNonQueryAsync(ct);
            return;
        }

        await using SqliteCommand command = lease.Command("""
            INSERT INTO TaskSuppliers (TaskId, CounterpartyOneCId, DocumentNumber, DocumentDate, UpdatedAt)
            VALUES ($id, $counterparty, $number, $date, $at)
            ON CONFLICT (TaskId) DO UPDATE SET
                CounterpartyOneCId = excluded.CounterpartyOneCId, DocumentNumber = excluded.DocumentNumber,
                DocumentDate = excluded.DocumentDate, UpdatedAt = excluded.UpdatedAt;
            """);
        command.Parameters.AddWithValue("$id", taskId.ToString());
        // Only the counterparty's 1C id is stored, so FindTaskSupplierAsync can rebuild the
        // supplier only if that counterparty is also in the Counterparties table.
        command.Parameters.AddWithValue("$counterparty", supplier.Counterparty.OneCId);
        command.Parameters.AddWithValue("$number", SqliteDatabase.ToDb(supplier.DocumentNumber));
        // The fixed yyyy-MM-dd format must match the ParseExact pattern in FindTaskSupplierAsync;
        // a null DocumentDate gives a null string here.
        command.Parameters.AddWithValue("$date", SqliteDatabase.ToDb(supplier.DocumentDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<TaskSupplier?> FindTaskSupplierAsync(Guid taskId, CancellationToken ct = default)
    {
        string oneCId;
        string? number;
        string? date;
        // The block scope disposes the reader, command and lease before FindCounterpartyAsync
        // leases again below.
        await using (SqliteLease lease = await db.LeaseAsync(ct))
        await using (SqliteCommand command = lease.Command(
            "SELECT CounterpartyOneCId, DocumentNumber, DocumentDate FROM TaskSuppliers WHERE TaskId = $id;"))
        {
            command.Parameters.AddWithValue("$id", taskId.ToString());
            await using SqliteDataReader r = await command.ExecuteReaderAsync(ct);
            // A task with no supplier row returns null.
            if (!await r.ReadAsync(ct)) return null;
            oneCId = r.GetString(0);
            number = SqliteDatabase.ReadString(r, 1);
            date = SqliteDatabase.ReadString(r, 2);
        }

        // If the referenced counterparty row is missing, the whole lookup returns null even though
        // the task row exists.
        Counterparty? counterparty = await FindCounterpartyAsync(oneCId, ct);
        return counterparty is null
            ? null
            : new TaskSupplier(counterparty, number, date is null
                ? null
                : DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Binds $p only when a parameter is given and maps each row by position; columns 0 and 1 are
    /// read with GetString, so OneCId and Name must be non-null in the table.
    /// </summary>
    private async Task<IReadOnlyList<Counterparty>> QueryCounterpartiesAsync(string sql, string? parameter, CancellationToken ct)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        await using SqliteCommand command = lease.Command(sql);
        if (parameter is not null) command.Parameters.AddWithValue("$p", parameter);

        List<Counterparty> result = new();
        await using SqliteDataReader r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            result.Add(new Counterparty(
                r.GetString(0), r.GetString(1), SqliteDatabase.ReadString(r, 2), SqliteDatabase.ReadString(r, 3),
                SqliteDatabase.ReadString(r, 4), SqliteDatabase.ReadString(r, 5), SqliteDatabase.ReadString(r, 6),
                SqliteDatabase.ReadString(r, 7)));
        }
        return result;
    }

    /// <summary>
    /// The where text is concatenated into the SQL, while the value it filters on is bound through
    /// $p; rows are keyed by the Guid parsed from ProductId.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, ProductMeasures>> QueryMeasuresAsync(string where, string? parameter, CancellationToken ct)
    {
        await using SqliteLease lease = await db.LeaseAsync(ct);
        await using SqliteCommand command = lease.Command(
            "SELECT ProductId, UnitWeightKg, UnitVolumeM3, UnitsPerPackage FROM ProductMeasures " + where + ";");
        if (parameter is not null) command.Parameters.AddWithValue("$p", parameter);

        Dictionary<Guid, ProductMeasures> result = new();
        await using SqliteDataReader r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Guid.Parse throws if the stored ProductId text is not a valid Guid, which ends the
            // read.
            result[Guid.Parse(r.GetString(0))] =
                new ProductMeasures(Dec(r, 1), Dec(r, 2), Dec(r, 3));
        }
        return result;
    }

    private static object Num(decimal? d) => d is null ? DBNull.Value : d.Value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A NULL column stays null; any other value is parsed as invariant text, so text that Num did
    /// not write in that form raises a FormatException.
    /// </summary>
    private static decimal? Dec(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : decimal.Parse(r.GetString(i), CultureInfo.InvariantCulture);
}
