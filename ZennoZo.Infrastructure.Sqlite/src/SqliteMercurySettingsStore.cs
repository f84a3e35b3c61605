using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Application.Mercury;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// <c>IMercurySettingsStore</c> поверх таблицы <c>MercurySettings</c> (single-row Id=1)
/// с in-memory кэшем. Объект настроек целиком сериализуется в JSON и хранится
/// рядом с метаданными (<c>UpdatedAt</c>, <c>UpdatedBy</c>), чтобы было видно,
/// кто и когда менял конфигурацию.
/// </summary>
public sealed class SqliteMercurySettingsStore : IMercurySettingsStore
{
    /// <summary>
    /// Enums are stored as their names, so the stored JSON stays readable and does not depend on
    /// numeric enum values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private SqliteDatabase _db;
    private MercurySettings _defaults;
    private readonly object _gate;
    private MercurySettings _current;
    private long _version;

    public SqliteMercurySettingsStore(SqliteDatabase db, MercurySettings defaults)
    {
        _db = db;
        _defaults = defaults;
        _gate = new object();
    }

    public MercurySettings Current
    {
        get
        {
            // Only the cache check is under the lock; the database read runs outside it, so
            // concurrent first reads may each load.
            lock (_gate)
                if (_current is not null)
                    return _current;
            // Кэш пуст — грузим синхронно через GetAwaiter().GetResult().
            return LoadAsync().GetAwaiter().GetResult();
        }
    }

    public async Task<MercurySettings> LoadAsync(CancellationToken ct = default)
    {
        MercurySettings settings;
        long version;
        lock (_gate)
            version = _version;
        try
        {
            await using var lease = await _db.LeaseAsync(ct);
            await using var cmd = lease.Command("SELECT Settings FROM MercurySettings WHERE Id = 1;");
            var raw = await cmd.ExecuteScalarAsync(ct) as string;
            // A missing row or a JSON literal null both yield a copy of the defaults, so callers
            // never hold the shared defaults instance.
            settings = raw is null
                ? _defaults.Clone()
                : JsonSerializer.Deserialize<MercurySettings>(raw, Json) ?? _defaults.Clone();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            // БД недоступна — отдаём defaults, но не пишем их в кэш, чтобы
            // следующее обращение снова попробовало прочитать настройки из БД.
            return _defaults.Clone();
        }
        // The cache is set only after a successful read, never on the failure path, and only
        // if no save updated it while the read was running.
        lock (_gate)
        {
            if (_version == version)
                _current = settings;
            else
                settings = _current;
        }
        return settings;
    }

    public Task SaveAsync(MercurySettings settings, string actor, CancellationToken ct = default)
    {
        return _db.InTransactionAsync(async () =>
        {
            // The caller's object is stamped before serializing, so UpdatedAt and UpdatedBy also
            // appear inside the stored JSON.
            settings.UpdatedAt = DateTimeOffset.UtcNow;
            settings.UpdatedBy = actor;
            await using var lease = await _db.LeaseAsync(ct);
            // The upsert keeps the table at the single row Id = 1.
            await using var cmd = lease.Command(
                @"INSERT INTO MercurySettings (Id, Settings, UpdatedAt, UpdatedBy) VALUES (1, $s, $at, $by)
ON CONFLICT (Id) DO UPDATE SET Settings = excluded.Settings, UpdatedAt = excluded.UpdatedAt, UpdatedBy = excluded.UpdatedBy;");
            cmd.Parameters.AddWithValue("$s", JsonSerializer.Serialize(settings, Json));
            cmd.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(settings.UpdatedAt!.Value));
            cmd.Parameters.AddWithValue("$by", actor);
            await cmd.ExecuteNonQueryAsync(ct);
            // A clone is cached, so later edits to the caller's object do not leak into Current.
            lock (_gate)
            {
                _current = settings.Clone();
                _version++;
            }
        }, ct);
    }
}
