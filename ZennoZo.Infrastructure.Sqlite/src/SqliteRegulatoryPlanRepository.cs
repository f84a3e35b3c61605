/*
 * Stores regulatory plans and their planned actions in SQLite and reads them back, keeping several
 * revisions per event key while reads return only the highest revision of each key. InsertAsync
 * writes the plan row and then its action rows through database.InTransactionAsync, and writes no
 * actions when the plan row conflicts with an existing one. Reads go through QueryAsync, which
 * first loads plan rows with an empty action list and then, on the same lease, loads each plan's
 * actions by event key and revision. LinkOperationAsync later fills in an action's operation id,
 * but only once. Enums and Guids are stored as text, and action line lists are stored as JSON.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Regulation.Planning;
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>SQLite implementation of <see cref="IRegulatoryPlanRepository"/>.</summary>
public sealed class SqliteRegulatoryPlanRepository : IRegulatoryPlanRepository
{
    /// <summary>
    /// Every method leases its connection from this database instead of holding one open.
    /// </summary>
    private SqliteDatabase database;

    public SqliteRegulatoryPlanRepository(SqliteDatabase db)
    {
        database = db;
    }

    /// <summary>
    /// QueryAsync reads these columns by position 0 to 12, so this order and the reader's ordinals
    /// must change together.
    /// </summary>
    private const string PlanColumns =
        "EventKey, Revision, EventType, SubjectKind, SubjectId, SubjectNumber, OccurredAt, RuleSetVersion, Facts, Summary, PlannedAt, PlannedBy, RulePackSha256";

    // The current revision of each event, without sorting (callers order it themselves).
    private const string Current = $@"SELECT {PlanColumns} FROM RegulatoryPlans p
WHERE Revision = (SELECT MAX(Revision) FROM RegulatoryPlans q WHERE q.EventKey = p.EventKey)";

    /// <summary>
    /// Returns null when the key has no plan, and SingleOrDefault throws if more than one row comes
    /// back for the key.
    /// </summary>
    public async Task<StoredRegulatoryPlan?> FindCurrentAsync(string eventKey, CancellationToken ct = default) =>
        (await QueryAsync(Current + " AND EventKey = $p;", eventKey, ct)).SingleOrDefault();

    /// <summary>
    /// The subject is compared as Guid text, which matches how InsertAsync stores SubjectId with
    /// ToString.
    /// </summary>
    public Task<IReadOnlyList<StoredRegulatoryPlan>> ListCurrentBySubjectAsync(Guid subjectId, CancellationToken ct = default) =>
        QueryAsync(Current + " AND SubjectId = $p ORDER BY OccurredAt, EventKey;", subjectId.ToString(), ct);

    /// <summary>
    /// The limit is clamped before it is put into the SQL, so 0 becomes 1 and 5000 becomes 1000;
    /// because it is an int, it cannot carry SQL text.
    /// </summary>
    public Task<IReadOnlyList<StoredRegulatoryPlan>> ListCurrentAsync(int limit = 100, CancellationToken ct = default) =>
        QueryAsync($"{Current} ORDER BY PlannedAt DESC, EventKey LIMIT {Math.Clamp(limit, 1, 1000)};", null, ct);

    /// <summary>
    /// Includes keys that have any revision, using ordinal comparison, so keys differing only in
    /// case count as different keys.
    /// </summary>
    public async Task<IReadOnlySet<string>> EventKeysAsync(CancellationToken ct = default)
    {
        await using var lease = await database.LeaseAsync(ct);
        await using var command = lease.Command("SELECT DISTINCT EventKey FROM RegulatoryPlans;");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) keys.Add(r.GetString(0));
        return keys;
    }

    /// <summary>
    /// Returns false when the plan row already exists and true once the plan and all its actions
    /// are written.
    /// </summary>
    public async Task<bool> InsertAsync(StoredRegulatoryPlan plan, CancellationToken ct = default)
    {
        return await database.InTransactionAsync(async () =>
        {
            await using var lease = await database.LeaseAsync(ct);
            await using (var command = lease.Command(
                @"INSERT INTO RegulatoryPlans (EventKey, Revision, EventType, SubjectKind, SubjectId, SubjectNumber, OccurredAt, RuleSetVersion, Facts, Summary, PlannedAt, PlannedBy, RulePackSha256)
VALUES ($key, $rev, $type, $kind, $subject, $number, $occurred, $rules, $facts, $summary, $planned, $by, $packSha)
ON CONFLICT DO NOTHING;"))
            {
                command.Parameters.AddWithValue("$key", plan.EventKey);
                command.Parameters.AddWithValue("$rev", plan.Revision);
                // EventType is stored by name so that QueryAsync can turn it back with Enum.Parse.
                command.Parameters.AddWithValue("$type", plan.EventType.ToString());
                command.Parameters.AddWithValue("$kind", plan.SubjectKind);
                command.Parameters.AddWithValue("$subject", plan.SubjectId.ToString());
                command.Parameters.AddWithValue("$number", SqliteDatabase.ToDb(plan.SubjectNumber));
                command.Parameters.AddWithValue("$occurred", SqliteDatabase.ToDb(plan.OccurredAt));
                command.Parameters.AddWithValue("$rules", plan.RuleSetVersion);
                command.Parameters.AddWithValue("$facts", plan.Facts);
                command.Parameters.AddWithValue("$summary", plan.Summary);
                command.Parameters.AddWithValue("$planned", SqliteDatabase.ToDb(plan.PlannedAt));
                command.Parameters.AddWithValue("$by", plan.PlannedBy);
                command.Parameters.AddWithValue("$packSha", SqliteDatabase.ToDb(plan.RulePackSha256));
                // ON CONFLICT DO NOTHING gives an affected count of 0 on a duplicate, so this
                // returns before inserting actions and leaves the actions of the stored plan as
                // they were.
                if (await command.ExecuteNonQueryAsync(ct) != 1) return false; // event already planned
            }
            // Each action row carries the plan's EventKey and Revision, and ActionsAsync reads the
            // rows back in rowid order.
            foreach (var action in plan.Actions)
            {
                await using var command = lease.Command(
                    @"INSERT INTO PlannedActions (Id, EventKey, Revision, ActionKey, System, Operation, Outcome, Title, Consignment, ProductGroup,
                            RuleId, RuleVersion, Source, Lines, CodeCount, Reason, OperationId, RulePackVersion, RulePackSha256)
VALUES ($id, $key, $rev, $action, $system, $operation, $outcome, $title, $consignment, $group,
        $rule, $ruleVersion, $source, $lines, $codes, $reason, $op, $packVersion, $packSha);");
                command.Parameters.AddWithValue("$id", action.Id.ToString());
                command.Parameters.AddWithValue("$key", plan.EventKey);
                command.Parameters.AddWithValue("$rev", plan.Revision);
                command.Parameters.AddWithValue("$action", action.ActionKey);
                command.Parameters.AddWithValue("$system", action.System.ToString());
                command.Parameters.AddWithValue("$operation", action.Operation);
                command.Parameters.AddWithValue("$outcome", action.Outcome.ToString());
                command.Parameters.AddWithValue("$title", action.Title);
                command.Parameters.AddWithValue("$consignment", SqliteDatabase.ToDb(action.Consignment));
                command.Parameters.AddWithValue("$group", SqliteDatabase.ToDb(action.ProductGroup));
                command.Parameters.AddWithValue("$rule", SqliteDatabase.ToDb(action.RuleId));
                // A missing RuleVersion is written as DBNull, which ActionsAsync detects with
                // IsDBNull on column 9.
                command.Parameters.AddWithValue("$ruleVersion", action.RuleVersion is { } v ? v : DBNull.Value);
                command.Parameters.AddWithValue("$source", SqliteDatabase.ToDb(action.Source));
                // Line numbers are kept as a JSON array, so a list of 1 and 3 is stored as
                // "[1,3]".
                command.Parameters.AddWithValue("$lines", JsonSerializer.Serialize(action.Lines));
                command.Parameters.AddWithValue("$codes", action.CodeCount);
                command.Parameters.AddWithValue("$reason", action.Reason);
                // A null OperationId is stored as null here, and LinkOperationAsync can fill it in
                // later.
                command.Parameters.AddWithValue("$op", SqliteDatabase.ToDb(action.OperationId?.ToString()));
                command.Parameters.AddWithValue("$packVersion", SqliteDatabase.ToDb(action.RulePackVersion));
                command.Parameters.AddWithValue("$packSha", SqliteDatabase.ToDb(action.RulePackSha256));
                await command.ExecuteNonQueryAsync(ct);
            }

            return true;
        }, ct);
    }

    /// <summary>
    /// Only an action with no operation id is updated, so the first link wins: a second call with
    /// another id, or an unknown actionId, changes nothing and raises no error.
    /// </summary>
    public async Task LinkOperationAsync(Guid actionId, Guid operationId, CancellationToken ct = default)
    {
        await using var lease = await database.LeaseAsync(ct);
        await using var command = lease.Command("UPDATE PlannedActions SET OperationId = $op WHERE Id = $id AND OperationId IS NULL;");
        command.Parameters.AddWithValue("$op", operationId.ToString());
        command.Parameters.AddWithValue("$id", actionId.ToString());
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// When parameter is given, the SQL must refer to it as $p.
    /// </summary>
    private async Task<IReadOnlyList<StoredRegulatoryPlan>> QueryAsync(string sql, string? parameter, CancellationToken ct)
    {
        await using var lease = await database.LeaseAsync(ct);
        await using var command = lease.Command(sql);
        if (parameter is not null) command.Parameters.AddWithValue("$p", parameter);
        var plans = new List<StoredRegulatoryPlan>();
        await using (var r = await command.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                // Actions starts as an empty list and is filled in after the reader is closed.
                plans.Add(new StoredRegulatoryPlan(
                    r.GetString(0), r.GetInt32(1),
                    Enum.Parse<WarehouseEventType>(r.GetString(2)), r.GetString(3),
                    Guid.Parse(r.GetString(4)), SqliteDatabase.ReadString(r, 5),
                    SqliteDatabase.ReadDate(r, 6)!.Value, r.GetString(7), r.GetString(8), r.GetString(9),
                    SqliteDatabase.ReadDate(r, 10)!.Value, r.GetString(11), [], SqliteDatabase.ReadString(r, 12)));
            }
        }

        // The plan is a snapshot: its actions are read as stored, never recomputed.
        var withActions = new List<StoredRegulatoryPlan>(plans.Count);
        // Runs one action query per plan on the same lease, after the plan reader has already been
        // disposed.
        foreach (var plan in plans)
        {
            // The with expression copies the plan record and replaces only its Actions.
            withActions.Add(plan with { Actions = await ActionsAsync(lease, plan.EventKey, plan.Revision, ct) });
        }

        return withActions;
    }

    /// <summary>
    /// Uses the caller's lease, so the action queries run on the connection that read the plans.
    /// </summary>
    private static async Task<IReadOnlyList<StoredPlannedAction>> ActionsAsync(SqliteLease lease, string eventKey, int revision, CancellationToken ct)
    {
        await using var command = lease.Command(
            @"SELECT Id, ActionKey, System, Operation, Outcome, Title, Consignment, ProductGroup, RuleId, RuleVersion, Source, Lines, CodeCount,
       Reason, OperationId, RulePackVersion, RulePackSha256
FROM PlannedActions WHERE EventKey = $key AND Revision = $rev ORDER BY rowid;");
        command.Parameters.AddWithValue("$key", eventKey);
        command.Parameters.AddWithValue("$rev", revision);
        var actions = new List<StoredPlannedAction>();
        await using var r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            actions.Add(new StoredPlannedAction(
                Guid.Parse(r.GetString(0)), r.GetString(1), Enum.Parse<ExternalSystem>(r.GetString(2)),
                r.GetString(3), Enum.Parse<PlannedActionOutcome>(r.GetString(4)), r.GetString(5),
                SqliteDatabase.ReadString(r, 6), SqliteDatabase.ReadString(r, 7),
                SqliteDatabase.ReadString(r, 8), r.IsDBNull(9) ? null : r.GetInt32(9),
                SqliteDatabase.ReadString(r, 10),
                JsonSerializer.Deserialize<List<int>>(r.GetString(11)) ?? [], r.GetInt32(12), r.GetString(13),
                SqliteDatabase.ReadString(r, 14) is { } op ? Guid.Parse(op) : null,
                SqliteDatabase.ReadString(r, 15), SqliteDatabase.ReadString(r, 16)));
        }

        return actions;
    }
}
