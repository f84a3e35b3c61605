/*
 * Keeps one EdoSettings record as JSON in row Id 1 of the EdoSettings table, with an in-memory
 * cache. Current returns the cache, loading on first use; LoadAsync reads the row or falls back to
 * a defaults clone, and SaveAsync upserts the row in a transaction, then replaces the cache. Each
 * save bumps _version under _gate so an overtaken load can tell.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Edo;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteEdoSettingsStore : IEdoSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private readonly SqliteDatabase _db;
    private readonly EdoSettings _defaults;
    private readonly object _gate = new();
    private EdoSettings? _current;
    private long _version;

    public SqliteEdoSettingsStore(SqliteDatabase db, EdoSettings defaults)
    {
        _db = db;
        _defaults = defaults;
    }

    public EdoSettings Current
    {
        // The lock covers only the cache check; on a miss the load runs synchronously outside the
        // lock.
        get { lock (_gate) if (_current != null) return _current; return LoadAsync().GetAwaiter().GetResult(); }
    }

    public async Task<EdoSettings> LoadAsync(CancellationToken ct = default)
    {
        EdoSettings loaded;
        long version;
        lock (_gate) version = _version;
        try
        {
            await using var lease = await _db.LeaseAsync(ct);
            await using var cmd = lease.Command("SELECT Settings FROM EdoSettings WHERE Id = 1;");
            var json = (await cmd.ExecuteScalarAsync(ct)) as string;
            // A missing row, or a stored JSON null, yields a clone of the defaults.
            loaded = json == null ? _defaults.Clone() : (JsonSerializer.Deserialize<EdoSettings>(json, Json) ?? _defaults.Clone());
        }
        catch (SqliteException)
        {
            // Database errors return the defaults without caching them, so the next Current call
            // reads again.
            return _defaults.Clone();
        }
        // A save that updated the cache while this read ran keeps its settings.
        lock (_gate)
        {
            if (_version == version) _current = loaded;
            else loaded = _current!;
        }
        return loaded;
    }

    public Task SaveAsync(EdoSettings settings, string actor, CancellationToken ct = default)
    {
        return _db.InTransactionAsync(async () =>
        {
            // A caller-set UpdatedAt is kept; only a null one gets the current time.
            settings.UpdatedAt ??= DateTimeOffset.UtcNow;
            settings.UpdatedBy = actor;
            await using var lease = await _db.LeaseAsync(ct);
            await using var cmd = lease.Command(
                @"INSERT INTO EdoSettings (Id, Settings, UpdatedAt, UpdatedBy) VALUES (1, $s, $at, $by)
ON CONFLICT (Id) DO UPDATE SET Settings = excluded.Settings, UpdatedAt = excluded.UpdatedAt, UpdatedBy = excluded.UpdatedBy;");
            cmd.Parameters.AddWithValue("$s", JsonSerializer.Serialize(settings, Json));
            cmd.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(settings.UpdatedAt!.Value));
            cmd.Parameters.AddWithValue("$by", actor);
            await cmd.ExecuteNonQueryAsync(ct);
            lock (_gate)
            {
                _current = settings.Clone();
                // Bumping the version with the cache write makes any load that started earlier
                // return this saved value instead of its own read.
                _version++;
            }
        }, ct);
    }
}
