/*
 * Stores shipments in SQLite as one row per shipment, holding the whole state as JSON plus a
 * Version counter, with relational projection rows beside it and a one-time dispatch snapshot.
 * Every read goes through Restore, which rebuilds the shipment from the State JSON and takes its
 * version from the Version column. SaveAsync runs a single transaction delegate: it inserts the
 * shipment, or updates it only at the expected version. It then deletes and rewrites the stop,
 * line, allocation and code-reservation rows, and for shipped or delivered shipments writes the
 * dispatch ledger if none exists yet. SQLite constraint failures on lines and code reservations
 * are turned into domain exceptions carrying operator-facing messages.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Outbound;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Shipment persistence, one unit of work: the whole JSON state, the free-code reservation rows and
/// the line allocations. The unique indexes on <c>ShipmentCodeReservations.CodeIdentity</c> and
/// <c>ShipmentAllocations.ReservationId</c> reject any attempt to commit the same stock twice.
/// </summary>
public sealed class SqliteShipmentRepository(SqliteDatabase db) : IShipmentRepository
{
    /// <summary>
    /// A fixed SQL list spliced straight into ListAsync's query text rather than bound as a
    /// parameter; ListAsync treats a shipment as open when its status is outside this list.
    /// </summary>
    private const string Finished = "('Shipped', 'Delivered', 'Cancelled')";
    /// <summary>
    /// Shares the serializer settings of SqliteTaskRepository, so the State and Facts JSON are
    /// written and read with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = SqliteTaskRepository.Json;

    public async Task<Shipment?> FindAsync(Guid id, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("SELECT State, Version FROM Shipments WHERE Id = $id;");
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var r = await command.ExecuteReaderAsync(ct);
        // Yields null when no row has this id. Otherwise the Version column, not any version
        // inside the JSON, becomes the restored shipment's version.
        return await r.ReadAsync(ct) ? Restore(r.GetString(0), r.GetInt32(1)) : null;
    }

    /// <summary>Open shipments plus today's shipped/delivered ones; <paramref name="all"/> includes history.</summary>
    public async Task<IReadOnlyList<Shipment>> ListAsync(bool all = false, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // With all set, returns the 500 most recently created shipments of any status. Otherwise
        // it returns every open shipment plus Shipped or Delivered ones updated in the last 24
        // hours, and Cancelled ones never appear. The window is rolling, not a calendar day: a
        // shipment shipped 23 hours ago is listed, one shipped 25 hours ago is not.
        await using var command = lease.Command(all
            ? "SELECT State, Version FROM Shipments ORDER BY CreatedAt DESC LIMIT 500;"
            : $"""
               SELECT State, Version FROM Shipments
               WHERE Status NOT IN {Finished} OR (Status IN ('Shipped', 'Delivered') AND UpdatedAt >= $since)
               ORDER BY PlannedDate, Number;
               """);
        // The cutoff is now in UTC minus 24 hours, converted with SqliteDatabase.ToDb so it is
        // comparable with the stored UpdatedAt values.
        command.Parameters.AddWithValue("$since", SqliteDatabase.ToDb(DateTimeOffset.UtcNow.AddHours(-24)));
        return await ReadAllAsync(command, ct);
    }

    public async Task<IReadOnlyList<Shipment>> ListByOrderAsync(string sourceOrderId, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        // The IN subquery returns each shipment once, even when several of its lines come from the
        // same source order.
        await using var command = lease.Command("""
            SELECT s.State, s.Version FROM Shipments s
            WHERE s.Id IN (SELECT ShipmentId FROM ShipmentLines WHERE SourceOrderId = $order)
            ORDER BY s.PlannedDate, s.Number;
            """);
        command.Parameters.AddWithValue("$order", sourceOrderId);
        return await ReadAllAsync(command, ct);
    }

    public async Task<IReadOnlyList<ActiveCodeReservation>> ActiveCodeReservationsAsync(
        IEnumerable<string> codes,
        CancellationToken ct = default)
    {
        // Duplicate codes are collapsed with ordinal comparison, so they are queried once. With no
        // codes at all, the method returns an empty list without leasing a connection.
        var unique = codes.Distinct(StringComparer.Ordinal).ToList();
        var result = new List<ActiveCodeReservation>();
        if (unique.Count == 0) return result;

        await using var lease = await db.LeaseAsync(ct);
        // Codes are queried in batches of at most 500. This bounds the number of bound parameters
        // per statement, and results from every batch accumulate in one list.
        foreach (var chunk in unique.Chunk(500))
        {
            await using var command = lease.Command("");
            // Select is lazy, so the parameters $c0, $c1, … are added only when string.Join
            // enumerates names below. That enumeration happens exactly once, so each code is bound
            // once. Names restart at $c0 for each batch because each batch gets a fresh command.
            var names = chunk.Select((c, i) => { command.Parameters.AddWithValue($"$c{i}", c); return $"$c{i}"; });
            command.CommandText = $"""
                SELECT r.CodeIdentity, r.ShipmentId, s.Number
                FROM ShipmentCodeReservations r JOIN Shipments s ON s.Id = r.ShipmentId
                WHERE r.IsActive = 1 AND r.CodeIdentity IN ({string.Join(", ", names)});
                """;
            // Only reservations with IsActive = 1 are returned, joined to their shipment to report
            // its number.
            await using var r = await command.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                result.Add(new ActiveCodeReservation(r.GetString(0), Guid.Parse(r.GetString(1)), r.GetString(2)));
        }

        return result;
    }

    /// <summary>What the shipment held at dispatch, as snapshotted when it shipped. Null before then.</summary>
    public async Task<ShipmentFacts?> FindDispatchFactsAsync(Guid shipmentId, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var command = lease.Command("SELECT Facts FROM ShipmentDispatches WHERE ShipmentId = $id;");
        command.Parameters.AddWithValue("$id", shipmentId.ToString());
        // ExecuteScalarAsync yields no string when there is no dispatch row, so the pattern falls
        // through to null.
        return await command.ExecuteScalarAsync(ct) is string json
            ? JsonSerializer.Deserialize<ShipmentFacts>(json, Json)
            : null;
    }

    public async Task SaveAsync(Shipment shipment, CancellationToken ct = default)
    {
        // A Version of 0 marks a shipment that was never saved. A shipment loaded at version 3 is
        // updated with WHERE Version = 3 and written as 4.
        var newVersion = shipment.Version + 1;
        // One timestamp serves the shipment row's UpdatedAt and every code reservation row written
        // in this save.
        var now = SqliteDatabase.ToDb(DateTimeOffset.UtcNow);

        await db.InTransactionAsync(async () =>
        {
            await using var lease = await db.LeaseAsync(ct);

            // On insert, ON CONFLICT DO NOTHING turns an existing row into zero affected rows
            // instead of an error. On update, the Version guard does the same when another save
            // got there first. Both cases end in the ConcurrencyException below.
            await using (var command = lease.Command(shipment.Version == 0
                ? """
                  INSERT INTO Shipments (Id, Number, Status, VehicleId, VehiclePlate, PlannedDate, ShortShipmentPolicy,
                                       WarehouseLocationId, StagingLocationId, Version, State, CreatedAt, UpdatedAt)
                  VALUES ($id, $number, $status, $vehicle, $plate, $date, $policy, $warehouse, $staging, $newVersion,
                          $state, $created, $now)
                  ON CONFLICT DO NOTHING;
                  """
                : """
                  UPDATE Shipments SET Status = $status, Version = $newVersion, State = $state, UpdatedAt = $now
                  WHERE Id = $id AND Version = $oldVersion;
                  """))
            {
                // Both statements receive the full parameter set. The UPDATE changes only Status,
                // Version, State and UpdatedAt, so number, vehicle, date, policy and locations
                // keep the values from the first insert.
                command.Parameters.AddWithValue("$id", shipment.Id.ToString());
                command.Parameters.AddWithValue("$number", shipment.Number);
                command.Parameters.AddWithValue("$status", shipment.Status.ToString());
                command.Parameters.AddWithValue("$vehicle", shipment.Route.Vehicle.Id);
                command.Parameters.AddWithValue("$plate", shipment.Route.Vehicle.Plate);
                command.Parameters.AddWithValue("$date", Date(shipment.Route.PlannedDate));
                command.Parameters.AddWithValue("$policy", shipment.Policy.ToString());
                command.Parameters.AddWithValue("$warehouse", SqliteDatabase.ToDb(shipment.WarehouseLocationId?.ToString()));
                command.Parameters.AddWithValue("$staging", SqliteDatabase.ToDb(shipment.StagingLocationId?.ToString()));
                command.Parameters.AddWithValue("$oldVersion", shipment.Version);
                command.Parameters.AddWithValue("$newVersion", newVersion);
                // The serialized state is what every read rebuilds from. The projection rows
                // written next are for queries and constraints.
                command.Parameters.AddWithValue("$state", JsonSerializer.Serialize(shipment.ToState(), Json));
                command.Parameters.AddWithValue("$created", SqliteDatabase.ToDb(shipment.CreatedAt));
                command.Parameters.AddWithValue("$now", now);

                // Exactly one affected row is required. Throwing here leaves the delegate before
                // any projection or dispatch row is written.
                if (await command.ExecuteNonQueryAsync(ct) != 1)
                    throw new ConcurrencyException(
                        $"Shipment {shipment.Number} was changed by someone else. Reload and retry.");
            }

            // Projections are written on the same lease and inside the same transaction delegate
            // as the shipment row.
            await WriteProjectionsAsync(lease, shipment, now, ct);

            // Both Shipped and Delivered saves call this, but only the first one writes. A later
            // Delivered save leaves the snapshot taken when the shipment shipped.
            if (shipment.Status is OutboundStatus.Shipped or OutboundStatus.Delivered)
                await WriteDispatchFactsOnceAsync(lease, shipment.Facts(), ct);
        }, ct);

        // Only now does the in-memory shipment advance: crossing the transaction boundary must not
        // produce a new version that was never committed, or a retry would write what is already there.
        shipment.MarkPersisted(newVersion);
    }

    /// <summary>
    /// Replaces the shipment's projection rows.
    /// </summary>
    private static async Task WriteProjectionsAsync(
        SqliteLease lease,
        Shipment shipment,
        string now,
        CancellationToken ct)
    {
        var id = shipment.Id.ToString();

        // Old rows for this shipment are removed before reinserting. The unique indexes therefore
        // see only other shipments' rows, and a shipment re-saving its own reservations does not
        // collide with itself. Table names come only from this fixed array.
        foreach (var table in new[]
                 { "ShipmentStops", "ShipmentLines", "ShipmentAllocations", "ShipmentCodeReservations" })
        {
            await using var delete = lease.Command($"DELETE FROM {table} WHERE ShipmentId = $id;");
            delete.Parameters.AddWithValue("$id", id);
            await delete.ExecuteNonQueryAsync(ct);
        }

        foreach (var stop in shipment.Stops)
        {
            // Each stop row is written before its lines, and the line rows carry the stop's
            // sequence.
            await ExecAsync(lease, """
                INSERT INTO ShipmentStops (ShipmentId, Sequence, DestinationName, DestinationInn, Status)
                VALUES ($id, $seq, $name, $inn, $status);
                """, ct,
                ("$id", id), ("$seq", stop.Sequence), ("$name", stop.Destination.Name),
                ("$inn", stop.Destination.Ids.Inn), ("$status", stop.Status.ToString()));

            foreach (var line in stop.Lines)
            {
                // The hard backstop of the cap: a constraint rejecting the insert surfaces as the same
                // order-quantity message the operator already understands.
                try
                {
                    // Quantities are stored as invariant-culture decimal strings. OrderQuantity is
                    // null when the line has no source order quantity. Committed comes from
                    // OrderQuantityCap.Committed for this shipment and line.
                    await ExecAsync(lease, """
                        INSERT INTO ShipmentLines (ShipmentId, LineNo, StopSequence, ProductId, Tracking, SourceOrderId, SourceOrderNumber,
                                           SourceLineRef, Ordered, Picked, Loaded, OrderLineKey, OrderQuantity, Committed)
                        VALUES ($id, $line, $seq, $product, $tracking, $order, $orderNo, $ref, $ordered, $picked, $loaded,
                                $orderLine, $orderQty, $committed);
                        """, ct,
                        ("$id", id), ("$line", line.LineNo), ("$seq", stop.Sequence), ("$product", line.ProductId.ToString()),
                        ("$tracking", line.Tracking.ToString()), ("$order", line.SourceOrderId),
                        ("$orderNo", line.SourceOrderNumber), ("$ref", line.SourceLineRef),
                        ("$ordered", Str(line.OrderedQuantity)), ("$picked", Str(line.PickedQuantity)), ("$loaded", Str(line.LoadedQuantity)),
                        ("$orderLine", line.OrderLineKey),
                        ("$orderQty", line.SourceOrderQuantity is { } q ? Str(q) : null),
                        ("$committed", Str(OrderQuantityCap.Committed(shipment, line))));
                }
                catch (SqliteException error) when (error.SqliteErrorCode == 19
                    && error.Message.Contains("order.quantity_exceeded", StringComparison.Ordinal))
                {
                    // Code 19 is SQLite's constraint error, and only failures whose message
                    // carries this key are translated. The message falls back to the order id when
                    // there is no order number, and to "—" when there is no line reference.
                    throw new Domain.Common.DomainException("order.quantity_exceeded",
                        $"Order {line.SourceOrderNumber ?? line.SourceOrderId}, line {line.SourceLineRef ?? "—"}: the shipments would plan " +
                        $"more than the order's {line.SourceOrderQuantity}.");
                }

                // Released allocations are still written, with Released = 1. Constraint failures
                // here are not caught and surface as SqliteException.
                foreach (var a in line.Allocations)
                    await ExecAsync(lease, """
                        INSERT INTO ShipmentAllocations (ReservationId, ShipmentId, LineNo, PlacementId, LocationId, Lot, ExpiryDate,
                                                 Quantity, Picked, Released)
                        VALUES ($res, $id, $line, $placement, $location, $lot, $expiry, $qty, $picked, $released);
                        """, ct,
                        ("$res", a.ReservationId.ToString()), ("$id", id), ("$line", line.LineNo), ("$placement", a.PlacementId.ToString()),
                        ("$location", a.LocationId.ToString()), ("$lot", a.Lot), ("$expiry", DateOrNull(a.ExpiryDate)),
                        ("$qty", Str(a.Quantity)), ("$picked", Str(a.PickedQuantity)), ("$released", a.IsReleased ? 1 : 0));
            }
        }

        // Inactive reservations are written too, with IsActive = 0. ActiveCodeReservationsAsync
        // ignores them.
        foreach (var code in shipment.CodeReservations)
        {
            try
            {
                await ExecAsync(lease, """
                    INSERT INTO ShipmentCodeReservations (ShipmentId, CodeIdentity, StopSequence, LineNo, ReservationId, Status,
                                                      IsActive, UpdatedAt)
                    VALUES ($id, $code, $seq, $line, $res, $status, $active, $now);
                    """, ct,
                    ("$id", id), ("$code", code.Code), ("$seq", code.StopSequence),
                    ("$line", code.LineNo), ("$res", code.ReservationId?.ToString()),
                    ("$status", code.Status.ToString()), ("$active", code.IsActive ? 1 : 0),
                    ("$now", now));
            }
            catch (SqliteException error) when (error.SqliteErrorCode == 19)
            {
                // A projection unique index - some other shipment reserved this one now. Surface the
                // same message the pure conflict gives, and let the caller reload and retry.
                throw new Domain.Common.DomainException("allocation.code_reserved_elsewhere",
                    $"Code {code.Code} is already reserved for another shipment.");
            }
        }
    }

    /// <summary>
    /// Snapshot dispatch-time facts once. A retried or double-tapped SHIP action cannot overwrite the
    /// dispatch ledger; the first attempt wins, later ones are idempotent.
    /// </summary>
    private static async Task WriteDispatchFactsOnceAsync(
        SqliteLease lease,
        ShipmentFacts facts,
        CancellationToken ct)
    {
        // Checks for an existing snapshot on the same lease and transaction as the rest of the
        // save, and returns early so the first dispatch snapshot is kept.
        await using var exists = lease.Command("SELECT 1 FROM ShipmentDispatches WHERE ShipmentId = $id;");
        exists.Parameters.AddWithValue("$id", facts.ShipmentId.ToString());
        if (await exists.ExecuteScalarAsync(ct) is not null) return;

        // The hash covers the UTF-8 bytes of exactly the JSON stored in Facts, as uppercase hex,
        // so it can be recomputed from that column.
        var json = JsonSerializer.Serialize(facts, Json);
        var id = facts.ShipmentId.ToString();
        await ExecAsync(lease, """
            INSERT INTO ShipmentDispatches (ShipmentId, Number, VehicleId, DispatchedAt, DispatchedBy, Policy, Facts, FactsSha256)
            VALUES ($id, $number, $vehicle, $at, $by, $policy, $facts, $sha);
            """, ct,
            ("$id", id), ("$number", facts.Number), ("$vehicle", facts.Route.Vehicle.Id),
            ("$at", SqliteDatabase.ToDb(facts.DispatchedAt)), ("$by", facts.DispatchedBy),
            ("$policy", facts.Policy.ToString()), ("$facts", json),
            ("$sha", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))));

        // Each dispatched line gets one row, plus one row per lot and one per unit code beneath
        // it.
        foreach (var stop in facts.Stops)
            foreach (var line in stop.Lines)
            {
                await ExecAsync(lease, """
                    INSERT INTO ShipmentDispatchedLines (ShipmentId, LineNo, StopSequence, DestinationName, DestinationInn, ProductId,
                                                     SourceOrderId, SourceLineRef, Ordered, Shipped)
                    VALUES ($id, $line, $seq, $name, $inn, $product, $order, $ref, $ordered, $shipped);
                    """, ct,
                    ("$id", id), ("$line", line.LineNo), ("$seq", stop.Sequence), ("$name", stop.Destination.Name),
                    ("$inn", stop.Destination.Ids.Inn), ("$product", line.ProductId.ToString()),
                    ("$order", line.SourceOrderId), ("$ref", line.SourceLineRef),
                    ("$ordered", Str(line.OrderedQuantity)), ("$shipped", Str(line.ShippedQuantity)));

                foreach (var t in line.Lots)
                    await ExecAsync(lease, """
                        INSERT INTO ShipmentDispatchedLots (ShipmentId, LineNo, Lot, ExpiryDate, Quantity)
                        VALUES ($id, $line, $lot, $expiry, $qty);
                        """, ct,
                        ("$id", id), ("$line", line.LineNo), ("$lot", t.Lot),
                        ("$expiry", DateOrNull(t.ExpiryDate)), ("$qty", Str(t.Quantity)));

                // A null Units list is treated as having no unit codes.
                foreach (var u in line.Units ?? [])
                    await ExecAsync(lease, """
                        INSERT INTO ShipmentDispatchedUnits (ShipmentId, CodeIdentity, StopSequence, LineNo, Lot, ExpiryDate, ProductionDate)
                        VALUES ($id, $code, $seq, $line, $lot, $expiry, $made);
                        """, ct,
                        ("$id", id), ("$code", u.Code), ("$seq", stop.Sequence), ("$line", line.LineNo),
                        ("$lot", u.Lot), ("$expiry", DateOrNull(u.ExpiryDate)), ("$made", DateOrNull(u.ProductionDate)));
            }
    }

    /// <summary>
    /// Executes one statement, turning null parameter values into DBNull.
    /// </summary>
    private static async Task ExecAsync(
        SqliteLease lease,
        string sql,
        CancellationToken ct,
        params (string Name, object? Value)[] parameters)
    {
        // Affected-row counts are ignored here. Only exceptions signal failure, unlike SaveAsync's
        // shipment write.
        await using var command = lease.Command(sql);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }

    private static async Task<IReadOnlyList<Shipment>> ReadAllAsync(SqliteCommand command, CancellationToken ct)
    {
        // Shipments are restored in the order the query returns them.
        var result = new List<Shipment>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(Restore(r.GetString(0), r.GetInt32(1)));
        return result;
    }

    private static Shipment Restore(string json, int version)
    {
        // The JSON is assumed to deserialize to a non-null state. The Version column replaces the
        // serialized version, so the value the UPDATE guards is the one the shipment carries.
        var state = JsonSerializer.Deserialize<ShipmentState>(json, Json)!;
        return Shipment.Restore(state with { Version = version });
    }

    /// <summary>
    /// Invariant culture keeps a '.' decimal point on every locale. Trailing zeros are preserved:
    /// 12.50m is stored as "12.50".
    /// </summary>
    private static string Str(decimal d) => d.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero-padded year-month-day format, so comparing the text gives the same order as comparing
    /// the dates.
    /// </summary>
    private static string Date(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing date stays null, which ExecAsync then binds as DBNull.
    /// </summary>
    private static string? DateOrNull(DateOnly? d) => d is { } v ? Date(v) : null;
}
