/*
 * Stores and reads warehouse stock in SQLite: quantity placements, reservations against
 * placements, the movement journal, and individually marked units with their movement links. Each
 * public method takes a connection lease from the shared SqliteDatabase, binds named parameters
 * and maps rows back to domain records through the private Read helpers, which depend on the
 * column order of the matching SELECT. SaveAsync writes a whole batch of movements, placements,
 * unit changes and reservations in one transaction, appending journal rows and upserting the rest.
 * Decimal quantities and calendar dates travel as invariant text in both directions, so the
 * write-side formatters and read-side parsers at the bottom must stay in step.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Inventory;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Placements, reservations and movements in SQLite. Quantities are stored as
/// InvariantCulture text (<see cref="decimal.ToString(IFormatProvider)"/>): SQLite affinity would
/// otherwise round-trip converted values through REAL.
/// </summary>
public sealed class SqliteStockRepository : IStockRepository
{
    /// <summary>
    /// Column order here is the index order ReadPlacementsAsync reads: 0 Id, 1 to 7 the stock key
    /// parts, 8 Quantity, 9 Reserved, 10 UpdatedAt.
    /// </summary>
    private const string SelectPlacements = """
        SELECT Id, ProductId, LocationId, State, Lot, ExpiryDate, AggregateId, MarkedCode, Quantity, Reserved, UpdatedAt
        FROM StockPlacements
        """;

    /// <summary>The journal's columns in projection order, qualified by the alias m.</summary>
    private const string MovementColumns = """
        m.Id, m.Type, m.ProductId, m.Quantity, m.FromLocationId, m.FromState, m.ToLocationId, m.ToState, m.Lot, m.ExpiryDate,
        m.AggregateId, m.MarkedCode, m.TaskId, m.PutAwayTaskId, m.ReservationId, m.SuggestedLocationId, m.DeviceId, m.Actor, m.Reason, m.At,
        m.VehicleId, m.Destination, m.ProductionDate
        """;

    /// <summary>
    /// Column order is the index order ReadUnitsAsync reads, from 0 CodeIdentity to 9 VehicleId.
    /// </summary>
    private const string SelectUnits = "SELECT CodeIdentity, ProductId, LocationId, State, LastMovementId, UpdatedAt, Lot, ExpiryDate, ProductionDate, VehicleId FROM MarkedUnits";
    /// <summary>
    /// Source of connection leases and transactions for every query and write in this repository.
    /// </summary>
    private readonly SqliteDatabase db;

    public SqliteStockRepository(SqliteDatabase db) => this.db = db;

    /// <summary>
    /// Each null argument turns its filter off through the ($x IS NULL OR ...) pattern, so calling
    /// with no arguments lists every placement with a positive quantity.
    /// </summary>
    public async Task<IReadOnlyList<StockPlacement>> ListPlacementsAsync(Guid? productId = null, Guid? locationId = null, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // Quantity is stored as text, so it is cast to REAL only for this positive-quantity test.
        // The values returned are still parsed exactly from the text by Dec.
        await using var command = lease.Command(SelectPlacements + """

            WHERE CAST(Quantity AS REAL) > 0
              AND ($product IS NULL OR ProductId = $product)
              AND ($location IS NULL OR LocationId = $location)
            ORDER BY ProductId, LocationId;
            """);
        command.Parameters.AddWithValue("$product", SqliteDatabase.ToDb(productId?.ToString()));
        command.Parameters.AddWithValue("$location", SqliteDatabase.ToDb(locationId?.ToString()));
        return await ReadPlacementsAsync(command, ct);
    }

    /// <summary>
    /// Matches on the StockKey column, which SaveAsync fills from Key.Canonical. A key therefore
    /// finds a row only if its canonical text is identical to the text that was written.
    /// </summary>
    public async Task<IReadOnlyList<StockPlacement>> FindPlacementsAsync(IEnumerable<StockKey> keys, CancellationToken ct = default)
    {
        // Duplicate keys collapse to one parameter. An empty input returns at once without taking
        // a lease.
        var canon = keys.Select(k => k.Canonical).Distinct().ToList();
        if (canon.Count == 0) return [];

        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("");
        // Select is lazy, so the parameters are added only when string.Join enumerates it on the
        // next line. Two keys yield "$k0, $k1" plus two bound parameters. The command is created
        // with empty text so the parameters can be attached before the text is built.
        var placeholders = canon.Select((k, i) => { command.Parameters.AddWithValue($"$k{i}", k); return $"$k{i}"; });
        command.CommandText = SelectPlacements + $" WHERE StockKey IN ({string.Join(", ", placeholders)});";
        return await ReadPlacementsAsync(command, ct);
    }

    /// <summary>
    /// Ids are bound as Guid.ToString() text, the same form SaveAsync writes into Id, so the IN
    /// comparison matches text against text.
    /// </summary>
    public async Task<IReadOnlyList<StockPlacement>> FindPlacementsByIdAsync(IEnumerable<Guid> ids, CancellationToken ct = default)
    {
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return [];

        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("");
        var placeholders = list.Select((id, i) => { command.Parameters.AddWithValue($"$p{i}", id.ToString()); return $"$p{i}"; });
        command.CommandText = SelectPlacements + $" WHERE Id IN ({string.Join(", ", placeholders)});";
        return await ReadPlacementsAsync(command, ct);
    }

    /// <summary>
    /// Loads reservations by id. Ids with no row are simply absent from the result, and there is no
    /// ORDER BY, so callers get rows in whatever order SQLite yields.
    /// </summary>
    public async Task<IReadOnlyList<Reservation>> FindReservationsAsync(IEnumerable<Guid> ids, CancellationToken ct = default)
    {
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return [];

        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("");
        var placeholders = list.Select((id, i) => { command.Parameters.AddWithValue($"$r{i}", id.ToString()); return $"$r{i}"; });
        command.CommandText = """
            SELECT Id, PlacementId, TaskId, Quantity, Remaining, Status, CreatedAt, ClosedAt
            FROM Reservations WHERE Id IN (
            """ + string.Join(", ", placeholders) + ");";

        var result = new List<Reservation>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Status is parsed by enum name, matching Status.ToString() on write. CreatedAt is
        // required (.Value), while ClosedAt stays null for an open reservation.
        while (await reader.ReadAsync(ct))
            result.Add(new Reservation(Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                Dec(reader, 3), Dec(reader, 4), Enum.Parse<ReservationStatus>(reader.GetString(5)), SqliteDatabase.ReadDate(reader, 6)!.Value, SqliteDatabase.ReadDate(reader, 7)));
        return result;
    }

    /// <summary>
    /// Returns the subset of the given ids that already have a Movements row. An empty input gives
    /// an empty set without touching the database.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> ExistingMovementIdsAsync(IEnumerable<Guid> ids, CancellationToken ct = default)
    {
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return new HashSet<Guid>();

        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("");
        var placeholders = list.Select((id, i) => { command.Parameters.AddWithValue($"$m{i}", id.ToString()); return $"$m{i}"; });
        command.CommandText = "SELECT Id FROM Movements WHERE Id IN (" + string.Join(", ", placeholders) + ");";
        var result = new HashSet<Guid>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(Guid.Parse(reader.GetString(0)));
        return result;
    }

    /// <summary>
    /// Newest first: rowid DESC puts the most recently inserted journal rows at the top. Product
    /// and task filters are optional in the same way as in ListPlacementsAsync.
    /// </summary>
    public async Task<IReadOnlyList<Movement>> ListMovementsAsync(Guid? productId = null, Guid? taskId = null, int limit = 200, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // This select list must keep the column order of MovementColumns, because
        // ReadMovementsAsync reads both by position.
        await using var command = lease.Command(
            """
            SELECT Id, Type, ProductId, Quantity, FromLocationId, FromState, ToLocationId, ToState, Lot, ExpiryDate,
                   AggregateId, MarkedCode, TaskId, PutAwayTaskId, ReservationId, SuggestedLocationId, DeviceId, Actor, Reason, At,
                   VehicleId, Destination, ProductionDate
            FROM Movements
            WHERE ($product IS NULL OR ProductId = $product) AND ($task IS NULL OR TaskId = $task)
            ORDER BY rowid DESC LIMIT $limit;
            """);
        command.Parameters.AddWithValue("$product", SqliteDatabase.ToDb(productId?.ToString()));
        command.Parameters.AddWithValue("$task", SqliteDatabase.ToDb(taskId?.ToString()));
        // Bounds the row count, so a limit of 0 becomes 1 and a limit of 10000 becomes 5000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
        return await ReadMovementsAsync(command, ct);
    }

    /// <summary>
    /// Looks up units by exact, case-sensitive code (ordinal distinct). Codes with no row are
    /// omitted, so the result can be shorter than the input.
    /// </summary>
    public async Task<IReadOnlyList<MarkedUnit>> FindMarkedUnitsAsync(IEnumerable<string> codeIdentities, CancellationToken ct = default)
    {
        var codes = codeIdentities.Distinct(StringComparer.Ordinal).ToList();
        if (codes.Count == 0) return [];
        var result = new List<MarkedUnit>(codes.Count);
        await using var lease = await db.LeaseAsync(ct);
        // Splits the codes into queries of at most 500 parameters each. For example, 1200 codes
        // run three queries of 500, 500 and 200 on the same lease, and their results are
        // concatenated in batch order.
        foreach (var batch in codes.Chunk(500))
        {
            // Each batch gets a fresh command, so the placeholder names $c0, $c1, ... restart
            // safely for every batch.
            await using var command = lease.Command("");
            var placeholders = batch.Select((c, i) => { command.Parameters.AddWithValue($"$c{i}", c); return $"$c{i}"; });
            command.CommandText = SelectUnits + " WHERE CodeIdentity IN (" + string.Join(", ", placeholders) + ");";
            result.AddRange(await ReadUnitsAsync(command, ct));
        }
        return result;
    }

    /// <summary>
    /// Optional product and location filters as in ListPlacementsAsync, with results ordered by
    /// code.
    /// </summary>
    public async Task<IReadOnlyList<MarkedUnit>> ListMarkedUnitsAsync(Guid? productId = null, Guid? locationId = null, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command(
            $"""
            {SelectUnits}
            WHERE ($product IS NULL OR ProductId = $product) AND ($location IS NULL OR LocationId = $location)
            ORDER BY CodeIdentity;
            """);
        command.Parameters.AddWithValue("$product", SqliteDatabase.ToDb(productId?.ToString()));
        command.Parameters.AddWithValue("$location", SqliteDatabase.ToDb(locationId?.ToString()));
        return await ReadUnitsAsync(command, ct);
    }

    /// <summary>
    /// Reconstructs a unit's history through the MovementMarkedUnits link rows, oldest first by
    /// journal rowid. A code with no links gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Movement>> MovementsOfMarkedUnitAsync(string codeIdentity, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command(
            $"""
            SELECT {MovementColumns}
            FROM MovementMarkedUnits u JOIN Movements m ON m.Id = u.MovementId
            WHERE u.CodeIdentity = $c ORDER BY m.rowid;
            """);
        command.Parameters.AddWithValue("$c", codeIdentity);
        return await ReadMovementsAsync(command, ct);
    }

    /// <summary>
    /// Maps each row by position, so every caller's SELECT must list the journal columns in
    /// MovementColumns order. Index 19 (At) and 17 (Actor) are read out of sequence because they
    /// are positional constructor arguments.
    /// </summary>
    private static async Task<IReadOnlyList<Movement>> ReadMovementsAsync(SqliteCommand command, CancellationToken ct)
    {
        var result = new List<Movement>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        // For each journal row a second query fetches that movement's linked codes, so reading N
        // movements issues N extra queries on the same connection.
        while (await reader.ReadAsync(ct))
            result.Add(new Movement(
                Guid.Parse(reader.GetString(0)), Enum.Parse<MovementType>(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                Dec(reader, 3), GuidOrNull(reader, 4), StateOrNull(reader, 5),
                GuidOrNull(reader, 6), StateOrNull(reader, 7),
                SqliteDatabase.ReadDate(reader, 19)!.Value, reader.GetString(17),
                lot: SqliteDatabase.ReadString(reader, 8), expiryDate: DateOrNull(reader, 9), aggregateId: SqliteDatabase.ReadString(reader, 10), markedCode: SqliteDatabase.ReadString(reader, 11), taskId: GuidOrNull(reader, 12),
                putAwayTaskId: GuidOrNull(reader, 13), reservationId: GuidOrNull(reader, 14), suggestedLocationId: GuidOrNull(reader, 15), deviceId: GuidOrNull(reader, 16), reason: SqliteDatabase.ReadString(reader, 18), vehicleId: SqliteDatabase.ReadString(reader, 20), destination: SqliteDatabase.ReadString(reader, 21),
                productionDate: DateOrNull(reader, 22), markedCodes: await MarkedCodesAsync(command, reader.GetString(0), ct)));
        return result;
    }

    /// <summary>
    /// The codes a movement covered, from its MovementMarkedUnits rows; null when it wrote none.
    /// </summary>
    private static async Task<IReadOnlyList<string>?> MarkedCodesAsync(SqliteCommand movements, string movementId, CancellationToken ct)
    {
        // The lookup reuses the outer command's connection and copies its transaction.
        // Microsoft.Data.Sqlite rejects a command on a connection with a pending transaction
        // unless it names that transaction.
        await using var command = movements.Connection!.CreateCommand();
        command.Transaction = movements.Transaction;
        command.CommandText = "SELECT CodeIdentity FROM MovementMarkedUnits WHERE MovementId = $m ORDER BY rowid;";
        command.Parameters.AddWithValue("$m", movementId);
        var codes = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) codes.Add(reader.GetString(0));
        // Null, not an empty list, when there are no links. SaveAsync's "?? []" treats both alike,
        // so a save followed by a read round-trips consistently.
        return codes.Count == 0 ? null : codes;
    }

    /// <summary>
    /// Maps rows by the SelectUnits column positions. UpdatedAt is required, while Lot, ExpiryDate,
    /// ProductionDate and VehicleId may be null.
    /// </summary>
    private static async Task<IReadOnlyList<MarkedUnit>> ReadUnitsAsync(SqliteCommand command, CancellationToken ct)
    {
        var result = new List<MarkedUnit>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(new MarkedUnit(
                reader.GetString(0), Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                Enum.Parse<StockState>(reader.GetString(3)), Guid.Parse(reader.GetString(4)), SqliteDatabase.ReadDate(reader, 5)!.Value,
                SqliteDatabase.ReadString(reader, 6), DateOrNull(reader, 7), DateOrNull(reader, 8), SqliteDatabase.ReadString(reader, 9)));
        return result;
    }

    /// <summary>
    /// Persists one batch of stock changes. The sequence is: movements and their code links, then
    /// placements, then unit upserts, then unit deletions, then reservations. Placements precede
    /// the reservations whose PlacementId points at them, and movements precede the units whose
    /// LastMovementId names them.
    /// </summary>
    public async Task SaveAsync(IEnumerable<StockPlacement> placements, IEnumerable<Reservation> reservations,
        IEnumerable<Movement> movements, IEnumerable<MarkedUnit>? changedUnits = null, IEnumerable<string>? departedUnits = null, CancellationToken ct = default)
    {
        // Every write runs inside the callback handed to InTransactionAsync, so the whole batch
        // shares one transaction.
        await db.InTransactionAsync(async () =>
        {
            await using var lease = await db.LeaseAsync(ct);
            foreach (var m in movements)
            {
                // Journal rows are plain inserts with no ON CONFLICT clause.
                // ExistingMovementIdsAsync lets a caller see beforehand which ids are already
                // journaled.
                await InsertMovementAsync(lease, m, ct);
                // One link row per code, inserted in list order. MarkedCodesAsync's ORDER BY rowid
                // gives the codes back in the same order.
                foreach (var code in m.MarkedCodes ?? [])
                {
                    await using var link = lease.Command("INSERT INTO MovementMarkedUnits (MovementId, CodeIdentity) VALUES ($m, $c);");
                    link.Parameters.AddWithValue("$m", m.Id.ToString());
                    link.Parameters.AddWithValue("$c", code);
                    await link.ExecuteNonQueryAsync(ct);
                }
            }
            foreach (var p in placements)
            {
                // On an existing Id only Quantity, Reserved and UpdatedAt change. The key columns
                // (StockKey, product, location, state, lot, expiry, aggregate, code) keep the
                // values from the first insert.
                await using var command = lease.Command(
                    """
                    INSERT INTO StockPlacements (Id, StockKey, ProductId, LocationId, State, Lot, ExpiryDate, AggregateId, MarkedCode,
                                                 Quantity, Reserved, UpdatedAt)
                    VALUES ($id, $key, $product, $location, $state, $lot, $expiry, $agg, $code, $qty, $reserved, $at)
                    ON CONFLICT (Id) DO UPDATE SET Quantity = excluded.Quantity, Reserved = excluded.Reserved, UpdatedAt = excluded.UpdatedAt;
                    """);
                command.Parameters.AddWithValue("$id", p.Id.ToString());
                command.Parameters.AddWithValue("$key", p.Key.Canonical);
                command.Parameters.AddWithValue("$product", p.ProductId.ToString());
                command.Parameters.AddWithValue("$location", p.LocationId.ToString());
                command.Parameters.AddWithValue("$state", p.State.ToString());
                command.Parameters.AddWithValue("$lot", SqliteDatabase.ToDb(p.Lot));
                // Same yyyy-MM-dd invariant form that DateText produces and DateOrNull parses
                // back.
                command.Parameters.AddWithValue("$expiry", SqliteDatabase.ToDb(p.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                command.Parameters.AddWithValue("$agg", SqliteDatabase.ToDb(p.AggregateId));
                command.Parameters.AddWithValue("$code", SqliteDatabase.ToDb(p.MarkedCode));
                // Invariant text keeps the decimal's exact digits and scale: 1.50m is stored as
                // "1.50" in every culture, never "1,50".
                command.Parameters.AddWithValue("$qty", Str(p.Quantity));
                command.Parameters.AddWithValue("$reserved", Str(p.Reserved));
                command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(p.UpdatedAt));
                await command.ExecuteNonQueryAsync(ct);
            }

            // On an existing code only the location, state, LastMovementId, UpdatedAt and
            // VehicleId are refreshed. Product, lot, expiry and production date stay as first
            // written.
            foreach (var unit in changedUnits ?? [])
            {
                await using var command = lease.Command(
                    """
                    INSERT INTO MarkedUnits (CodeIdentity, ProductId, LocationId, State, LastMovementId, UpdatedAt,
                                             Lot, ExpiryDate, ProductionDate, VehicleId)
                    VALUES ($code, $product, $location, $state, $movement, $at, $lot, $expiry, $made, $vehicle)
                    ON CONFLICT (CodeIdentity) DO UPDATE SET LocationId = excluded.LocationId, State = excluded.State,
                        LastMovementId = excluded.LastMovementId, UpdatedAt = excluded.UpdatedAt, VehicleId = excluded.VehicleId;
                    """);
                // Parameters are bound by name, so the order of these calls does not need to
                // follow the VALUES list.
                command.Parameters.AddWithValue("$lot", SqliteDatabase.ToDb(unit.Lot));
                command.Parameters.AddWithValue("$expiry", SqliteDatabase.ToDb(DateText(unit.ExpiryDate)));
                command.Parameters.AddWithValue("$made", SqliteDatabase.ToDb(DateText(unit.ProductionDate)));
                command.Parameters.AddWithValue("$vehicle", SqliteDatabase.ToDb(unit.VehicleId));
                command.Parameters.AddWithValue("$code", unit.CodeIdentity);
                command.Parameters.AddWithValue("$product", unit.ProductId.ToString());
                command.Parameters.AddWithValue("$location", unit.LocationId.ToString());
                command.Parameters.AddWithValue("$state", unit.State.ToString());
                command.Parameters.AddWithValue("$movement", unit.LastMovementId.ToString());
                command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(unit.UpdatedAt));
                await command.ExecuteNonQueryAsync(ct);
            }

            // Written off: the sold, moved or consumed unit is no longer present.
            foreach (var code in departedUnits ?? [])
            {
                // Deletes run after the upserts above, so a code that appears in both changedUnits
                // and departedUnits ends up absent. A code with no row deletes nothing.
                await using var command = lease.Command("DELETE FROM MarkedUnits WHERE CodeIdentity = $code;");
                command.Parameters.AddWithValue("$code", code);
                await command.ExecuteNonQueryAsync(ct);
            }

            foreach (var r in reservations)
            {
                // On an existing Id only Remaining, Status and ClosedAt change. PlacementId,
                // TaskId, Quantity and CreatedAt stay as first inserted.
                await using var command = lease.Command(
                    """
                    INSERT INTO Reservations (Id, PlacementId, TaskId, Quantity, Remaining, Status, CreatedAt, ClosedAt)
                    VALUES ($id, $placement, $task, $qty, $remaining, $status, $created, $closed)
                    ON CONFLICT (Id) DO UPDATE SET Remaining = excluded.Remaining, Status = excluded.Status, ClosedAt = excluded.ClosedAt;
                    """);
                command.Parameters.AddWithValue("$id", r.Id.ToString());
                command.Parameters.AddWithValue("$placement", r.PlacementId.ToString());
                command.Parameters.AddWithValue("$task", r.TaskId.ToString());
                command.Parameters.AddWithValue("$qty", Str(r.Quantity));
                command.Parameters.AddWithValue("$remaining", Str(r.Remaining));
                command.Parameters.AddWithValue("$status", r.Status.ToString());
                command.Parameters.AddWithValue("$created", SqliteDatabase.ToDb(r.CreatedAt));
                command.Parameters.AddWithValue("$closed", SqliteDatabase.ToDb(r.ClosedAt));
                await command.ExecuteNonQueryAsync(ct);
            }
        }, ct);
    }

    /// <summary>
    /// Writes one journal row. Nullable fields go through ToDb, while Id, Type, ProductId, Quantity
    /// and Actor are bound directly. ReadMovementsAsync reads Actor with a plain GetString.
    /// </summary>
    private static async Task InsertMovementAsync(SqliteLease lease, Movement m, CancellationToken ct)
    {
        await using var command = lease.Command(
            """
            INSERT INTO Movements (Id, Type, ProductId, Quantity, FromLocationId, FromState, ToLocationId, ToState, Lot, ExpiryDate,
                                   AggregateId, MarkedCode, TaskId, PutAwayTaskId, ReservationId, SuggestedLocationId, DeviceId,
                                   Actor, Reason, At, VehicleId, Destination, ProductionDate)
            VALUES ($id, $type, $product, $qty, $from, $fromState, $to, $toState, $lot, $expiry,
                    $agg, $code, $task, $putaway, $reservation, $suggested, $device, $actor, $reason, $at,
                    $vehicle, $destination, $made);
            """);
        command.Parameters.AddWithValue("$vehicle", SqliteDatabase.ToDb(m.VehicleId));
        command.Parameters.AddWithValue("$destination", SqliteDatabase.ToDb(m.Destination));
        command.Parameters.AddWithValue("$made", SqliteDatabase.ToDb(DateText(m.ProductionDate)));
        command.Parameters.AddWithValue("$id", m.Id.ToString());
        command.Parameters.AddWithValue("$type", m.Type.ToString());
        command.Parameters.AddWithValue("$product", m.ProductId.ToString());
        command.Parameters.AddWithValue("$qty", Str(m.Quantity));
        command.Parameters.AddWithValue("$from", SqliteDatabase.ToDb(m.FromLocationId?.ToString()));
        command.Parameters.AddWithValue("$fromState", SqliteDatabase.ToDb(m.FromState?.ToString()));
        command.Parameters.AddWithValue("$to", SqliteDatabase.ToDb(m.ToLocationId?.ToString()));
        command.Parameters.AddWithValue("$toState", SqliteDatabase.ToDb(m.ToState?.ToString()));
        command.Parameters.AddWithValue("$lot", SqliteDatabase.ToDb(m.Lot));
        command.Parameters.AddWithValue("$expiry", SqliteDatabase.ToDb(m.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        command.Parameters.AddWithValue("$agg", SqliteDatabase.ToDb(m.AggregateId));
        command.Parameters.AddWithValue("$code", SqliteDatabase.ToDb(m.MarkedCode));
        command.Parameters.AddWithValue("$task", SqliteDatabase.ToDb(m.TaskId?.ToString()));
        command.Parameters.AddWithValue("$putaway", SqliteDatabase.ToDb(m.PutAwayTaskId?.ToString()));
        command.Parameters.AddWithValue("$reservation", SqliteDatabase.ToDb(m.ReservationId?.ToString()));
        command.Parameters.AddWithValue("$suggested", SqliteDatabase.ToDb(m.SuggestedLocationId?.ToString()));
        command.Parameters.AddWithValue("$device", SqliteDatabase.ToDb(m.DeviceId?.ToString()));
        command.Parameters.AddWithValue("$actor", m.Actor);
        command.Parameters.AddWithValue("$reason", SqliteDatabase.ToDb(m.Reason));
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(m.At));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Rebuilds each StockKey from its component columns 1 to 7 rather than from the stored
    /// canonical text, which SelectPlacements does not read.
    /// </summary>
    private static async Task<IReadOnlyList<StockPlacement>> ReadPlacementsAsync(SqliteCommand command, CancellationToken ct)
    {
        var result = new List<StockPlacement>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Argument order is product, location, state, lot, expiry, aggregate, marked code,
            // matching columns 1 through 7.
            var key = new StockKey(
                Guid.Parse(reader.GetString(1)), Guid.Parse(reader.GetString(2)),
                Enum.Parse<StockState>(reader.GetString(3)), SqliteDatabase.ReadString(reader, 4),
                DateOrNull(reader, 5), SqliteDatabase.ReadString(reader, 6), SqliteDatabase.ReadString(reader, 7));
            result.Add(new StockPlacement(Guid.Parse(reader.GetString(0)), key, Dec(reader, 8), Dec(reader, 9), SqliteDatabase.ReadDate(reader, 10)!.Value));
        }
        return result;
    }

    /// <summary>
    /// Write-side counterpart of Dec; quantities, reserved amounts and reservation remainders all
    /// pass through it.
    /// </summary>
    private static string Str(decimal d) => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null passes through as null, so an absent date is stored as a database null after ToDb.
    /// </summary>
    private static string? DateText(DateOnly? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses exactly what Str wrote, so "1.50" comes back as 1.50m with its scale intact. Text
    /// that is not an invariant decimal throws FormatException.
    /// </summary>
    private static decimal Dec(SqliteDataReader r, int i) => decimal.Parse(r.GetString(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// A null column gives null. Any stored text must be a parsable Guid, or Guid.Parse throws.
    /// </summary>
    private static Guid? GuidOrNull(SqliteDataReader r, int i) => SqliteDatabase.ReadString(r, i) is { } s ? Guid.Parse(s) : null;

    /// <summary>
    /// Reads enum values by name, as written by StockState.ToString() in SaveAsync and
    /// InsertMovementAsync.
    /// </summary>
    private static StockState? StateOrNull(SqliteDataReader r, int i) => SqliteDatabase.ReadString(r, i) is { } s ? Enum.Parse<StockState>(s) : null;

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form written by DateText and the inline formatters, and
    /// throws on any other text.
    /// </summary>
    private static DateOnly? DateOrNull(SqliteDataReader r, int i) =>
        SqliteDatabase.ReadString(r, i) is { } s ? DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
