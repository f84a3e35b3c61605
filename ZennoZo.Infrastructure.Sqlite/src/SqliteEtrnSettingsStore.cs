using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Etrn;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Admin-editable eTRN endpoint settings persisted in the single-row
/// <c>EtrnSettings</c> table as one JSON document.
/// <para>
/// Reads are served from an in-memory snapshot once it has been loaded;
/// saves are transactional and republish the snapshot on success.
/// </para>
/// </summary>
public sealed class SqliteEtrnSettingsStore : IEtrnSettingsStore
{
    /// <summary>
    /// Enums are stored by name, so renaming an enum member breaks reading saved documents.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    private SqliteDatabase _db;
    private EtrnSettings _defaults;          // defaults when no row exists
    private readonly object _gate = new();
    private EtrnSettings? _current;
    private long _version;

    public SqliteEtrnSettingsStore(SqliteDatabase db, EtrnSettings defaults)
    {
        _db = db;
        _defaults = defaults;
    }

    public EtrnSettings Current
    {
        get
        {
            lock (_gate)
            {
                if (_current is not null) return _current;
            }

            // On a cache miss the getter blocks on the async load. While the table is unreadable,
            // every read goes back to the database and returns fresh defaults.
            return LoadAsync().GetAwaiter().GetResult();
        }
    }

    public async Task<EtrnSettings> LoadAsync(CancellationToken ct = default)
    {
        long version;
        lock (_gate)
            version = _version;
        await using var lease = await _db.LeaseAsync(ct);
        await using var cmd = lease.Command("SELECT Settings FROM EtrnSettings WHERE Id = 1;");
        EtrnSettings etrnSettings;
        try
        {
            var o = await cmd.ExecuteScalarAsync(ct);
            // A NULL value or a JSON literal null yields a clone of the defaults, so callers never
            // share the defaults instance.
            etrnSettings = (o as string) is { } json
                ? JsonSerializer.Deserialize<EtrnSettings>(json, Json) ?? _defaults.Clone()
                : _defaults.Clone();
        }
        catch (SqliteException)
        {
            // Only SqliteException falls back to defaults. A malformed JSON document raises
            // JsonException and propagates to the caller.
            return _defaults.Clone(); // table not available yet; the snapshot is left unset
        }
        // A save that updated the snapshot while this read ran keeps its settings.
        lock (_gate)
        {
            if (_version == version)
                _current = etrnSettings;
            else
                etrnSettings = _current!;
        }
        return etrnSettings;
    }

    public Task SaveAsync(EtrnSettings settings, string actor, CancellationToken ct = default) =>
        _db.InTransactionAsync(async () =>
        {
            await using var lease = await _db.LeaseAsync(ct);
            await using var cmd = lease.Command(
                "INSERT INTO EtrnSettings (Id, Settings, UpdatedAt, UpdatedBy) VALUES (1, $s, $at, $by)\r\n" +
                "ON CONFLICT (Id) DO UPDATE SET Settings = excluded.Settings, UpdatedAt = excluded.UpdatedAt, UpdatedBy = excluded.UpdatedBy;");
            cmd.Parameters.AddWithValue("$s", JsonSerializer.Serialize(settings, Json));
            // An UpdatedAt already on the settings is stored as given. The current UTC time is
            // used only when it is null.
            cmd.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(settings.UpdatedAt ?? DateTimeOffset.UtcNow));
            cmd.Parameters.AddWithValue("$by", actor);
            await cmd.ExecuteNonQueryAsync(ct);
            lock (_gate)
            {
                // The snapshot gets a clone, so later changes to the caller's object do not reach
                // readers. It is set before the transaction commits, so a failed commit leaves it
                // ahead of the stored row.
                _current = settings.Clone();
                _version++;
            }
        }, ct);
}
