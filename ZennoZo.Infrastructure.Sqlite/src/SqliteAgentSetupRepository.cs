using System.Text.Json;
using ZennoZo.Application.Setup;
using ZennoZo.Domain.Common;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// The whole setup document lives in a single JSON row with Id 1, which both reads and writes
/// target.
/// </summary>
public sealed class SqliteAgentSetupRepository : IAgentSetupRepository
{
    // A malformed stored blob reads as a fresh document with an empty Wizard,
    // never as fabricated progress.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly SqliteDatabase _db;

    public SqliteAgentSetupRepository(SqliteDatabase db) => _db = db;

    public async Task<StoredAgentSetup> GetAsync(CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        await using var command = lease.Command("SELECT Settings, UpdatedAt, UpdatedBy FROM AgentSetup WHERE Id = 1;");
        await using var r = await command.ExecuteReaderAsync(ct);
        // No row means setup was never saved: callers get the default document.
        if (!await r.ReadAsync(ct)) return new StoredAgentSetup(new AgentSetupDocument(), DateTimeOffset.MinValue, "");

        AgentSetupDocument document;
        try { document = JsonSerializer.Deserialize<AgentSetupDocument>(r.GetString(0), Json) ?? new AgentSetupDocument(); }
        catch (JsonException) { document = new AgentSetupDocument(); }   // malformed → safe default, never fabricate progress
        // Stored JSON may lack these members; filling them in means callers never see null here.
        document.Wizard ??= new WizardProgress();
        document.Checks ??= new();

        // A null UpdatedAt becomes DateTimeOffset.MinValue, so a record is still returned.
        return new StoredAgentSetup(document, SqliteDatabase.ReadDate(r, 1) ?? DateTimeOffset.MinValue, r.GetString(2));
    }

    public async Task SaveAsync(StoredAgentSetup setup, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // Whole-document write: upsert the single row, whether this is the very first save or an overwrite.
        await using var command = lease.Command(
            """
            INSERT INTO AgentSetup (Id, Settings, UpdatedAt, UpdatedBy) VALUES (1, $settings, $at, $by)
            ON CONFLICT (Id) DO UPDATE SET Settings = excluded.Settings, UpdatedAt = excluded.UpdatedAt, UpdatedBy = excluded.UpdatedBy;
            """);
        // This uses the same web options as the read path, so property names round-trip.
        command.Parameters.AddWithValue("$settings", JsonSerializer.Serialize(setup.Document, Json));
        command.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(setup.UpdatedAt));
        command.Parameters.AddWithValue("$by", setup.UpdatedBy);
        await command.ExecuteNonQueryAsync(ct);
    }
}
