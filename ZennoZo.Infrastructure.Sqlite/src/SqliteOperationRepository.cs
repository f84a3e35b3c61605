/*
 * Persists operation executions in SQLite with optimistic versioning and rebuilds them as domain
 * objects. Each operation is one Operations row whose State column holds a JSON snapshot of its
 * steps. Step request payloads and named attachments sit in OperationPayloads rows, keyed by
 * operation id and a System column. SaveAsync inserts at version 0 or otherwise updates only while
 * the stored Version still matches, writes step payloads only on that first insert, and then
 * advances the in-memory version. Every read goes through QueryAsync, which loads the matching
 * rows, then each operation's payload rows, and joins them back to steps by system name.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Sync;
using System.Security.Cryptography;
using System.Text;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// One row per operation in Operations.  The state JSON restores not only
/// the typed step list but the kind, parentage and step history.
///
/// <para>Request payloads live in dedicated OperationPayloads rows, written
/// once per system, not in the state: the state is rewritten on every
/// transition, while the payload stays as it was first stored.</para>
/// </summary>
public sealed class SqliteOperationRepository(SqliteDatabase db) : IOperationRepository
{
    private SqliteDatabase _db = db;
    /// <summary>
    /// Shared projection that each query extends with its own clauses; QueryAsync reads the three
    /// columns by position, so their order must stay Id, Version, State.
    /// </summary>
    private const string Select =
        "SELECT Id, Version, State FROM Operations";

    /// <summary>
    /// SingleOrDefault returns null when no row matches and throws if the query yields more than
    /// one.
    /// </summary>
    public async Task<OperationExecution?> FindAsync(
        Guid id, CancellationToken ct = default)
        => (await QueryAsync($"{Select} WHERE Id = $p;", id.ToString(), ct))
            .SingleOrDefault();

    /// <summary>
    /// Matches only rows whose Subject is the empty string, which is how SaveAsync stores an
    /// operation whose subject is null.
    /// </summary>
    public async Task<OperationExecution?> FindByTaskAsync(
        Guid taskId, OperationKind kind, CancellationToken ct = default)
        => (await QueryAsync(
                $"{Select} WHERE TaskId = $p AND Kind = $k AND Subject = '';",
                taskId.ToString(), ct, kind: kind.ToString()))
            .SingleOrDefault();

    /// <summary>
    /// The subject is trimmed before comparison, so " x " finds a row stored with Subject "x".
    /// </summary>
    public async Task<OperationExecution?> FindByTaskAsync(
        Guid taskId, OperationKind kind, string subject, CancellationToken ct = default)
        => (await QueryAsync(
                $"{Select} WHERE TaskId = $p AND Kind = $k AND Subject = $s;",
                taskId.ToString(), ct, kind: kind.ToString(), subject: subject.Trim()))
            .SingleOrDefault();

    /// <summary>
    /// Registers an attachment write-once under its system name: if the
    /// key already exists the STORED payload wins and is returned
    /// (insert on conflict do nothing + read-back), so a re-run can
    /// neither mutate the value nor raise.  Returns the persisted
    /// content; callers compare its fingerprint with the one they need.
    /// </summary>
    public async Task<string> AttachOnceAsync(
        Guid operationId, ExternalSystem system, string name, string content,
        CancellationToken ct = default)
    {
        var key = AttachmentKey(system, name);
        await using var lease = await _db.LeaseAsync(ct);
        await using (var insert = lease.Command(@"INSERT INTO OperationPayloads (OperationId, System, IdempotencyKey, Payload, PayloadSha256)
VALUES ($id, $system, $key, $payload, $sha)
ON CONFLICT DO NOTHING;"))
        {
            insert.Parameters.AddWithValue("$id", operationId.ToString());
            // The composite attachment key goes into the System column, which is the column the
            // read-back filters on.
            insert.Parameters.AddWithValue("$system", key);
            // IdempotencyKey joins the operation id, written as 32 hex digits without hyphens, to
            // the attachment key.
            insert.Parameters.AddWithValue("$key", $"{operationId:N}:{key}");
            insert.Parameters.AddWithValue("$payload", content);
            // The fingerprint is the uppercase hex SHA-256 of the UTF-8 bytes, 64 characters long;
            // it is computed from the new content even when the insert is skipped.
            insert.Parameters.AddWithValue("$sha",
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))));
            await insert.ExecuteNonQueryAsync(ct);
        }
        // Reads back on the same lease; when a row already existed this returns the earlier
        // content rather than the argument, and the throw fires only if no row is found at all.
        return await ReadAttachmentAsync(lease, operationId, key, ct)
            ?? throw new InvalidOperationException(
                $"Attachment {key} of operation {operationId} was not stored.");
    }

    /// <summary>Stored attachment payload, or null when absent.</summary>
    public async Task<string?> FindAttachmentAsync(
        Guid operationId, ExternalSystem system, string name,
        CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        return await ReadAttachmentAsync(lease, operationId,
            AttachmentKey(system, name), ct);
    }

    /// <summary>Fingerprint of the stored payload without reading the payload.</summary>
    public async Task<string?> PayloadSha256Async(
        Guid operationId, ExternalSystem system, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // Filters on the bare system name, so it finds a step payload written by SaveAsync, not an
        // attachment stored under a "System:name" key; the as-cast yields null when no row exists.
        await using var command = lease.Command(
            "SELECT PayloadSha256 FROM OperationPayloads WHERE OperationId = $id AND System = $system;");
        command.Parameters.AddWithValue("$id", operationId.ToString());
        command.Parameters.AddWithValue("$system", system.ToString());
        return await command.ExecuteScalarAsync(ct) as string;
    }

    // Attachments are keyed "<System>:<name>", so they never share a key
    // with a step's payload, which is stored under the bare system name.
    private static string AttachmentKey(ExternalSystem system, string name)
        => $"{system}:{name}";

    /// <summary>
    /// Takes the caller's lease, so the read-back in AttachOnceAsync runs on the same lease as its
    /// insert.
    /// </summary>
    private static async Task<string?> ReadAttachmentAsync(
        SqliteLease lease, Guid operationId, string key, CancellationToken ct)
    {
        await using var command = lease.Command(
            "SELECT Payload FROM OperationPayloads WHERE OperationId = $id AND System = $system;");
        command.Parameters.AddWithValue("$id", operationId.ToString());
        command.Parameters.AddWithValue("$system", key);
        return await command.ExecuteScalarAsync(ct) as string;
    }

    public Task<IReadOnlyList<OperationExecution>> ListByTaskAsync(
        Guid taskId, CancellationToken ct = default)
        => QueryAsync(
            $"{Select} WHERE TaskId = $p ORDER BY CreatedAt;", taskId.ToString(), ct);

    /// <summary>
    /// The limit is clamped before being placed in the SQL text, so 0 becomes 1 and 5000 becomes
    /// 1000; results come newest first.
    /// </summary>
    public Task<IReadOnlyList<OperationExecution>> ListAsync(
        int limit = 200, CancellationToken ct = default)
        => QueryAsync(
            $"{Select} ORDER BY CreatedAt DESC LIMIT {Math.Clamp(limit, 1, 1000)};", null, ct);

    /// <summary>Operations not yet Succeeded: the set resumed at startup.</summary>
    public Task<IReadOnlyList<OperationExecution>> ListUnfinishedAsync(
        CancellationToken ct = default)
        => QueryAsync(
            $"{Select} WHERE Status <> 'Succeeded' ORDER BY CreatedAt;", null, ct);

    public async Task SaveAsync(OperationExecution operation, CancellationToken ct = default)
    {
        // Example: a loaded operation at Version 3 is written as Version 4 only if the row still
        // holds 3, and a new one at Version 0 is inserted as 1.
        var newVersion = operation.Version + 1;
        var now = SqliteDatabase.ToDb(DateTimeOffset.UtcNow);
        // Version is the optimistic key: a stale writer is rejected. The operation row and its
        // payloads are written in one transaction.
        await _db.InTransactionAsync(async () =>
        {
        await using var lease = await _db.LeaseAsync(ct);
        // Version 0 selects the insert; an existing Id makes it affect no rows, which the check
        // below turns into the same ConcurrencyException as a stale update.
        await using (var command = lease.Command(operation.Version == 0
            ? @"INSERT INTO Operations (Id, TaskId, Kind, ParentId, Subject, SubjectKind, Status, Version, State, CreatedAt, UpdatedAt)
VALUES ($id, $task, $kind, $parent, $subject, $subjectKind, $status, $newVersion, $state, $created, $now)
ON CONFLICT DO NOTHING;"
            : @"UPDATE Operations SET Status = $status, Version = $newVersion, State = $state, UpdatedAt = $now
WHERE Id = $id AND Version = $oldVersion;"))
        {
            command.Parameters.AddWithValue("$id", operation.Id.ToString());
            command.Parameters.AddWithValue("$task", operation.TaskId.ToString());
            command.Parameters.AddWithValue("$kind", operation.Kind.ToString());
            command.Parameters.AddWithValue("$parent",
                SqliteDatabase.ToDb(operation.ParentId?.ToString()));
            // '' rather than NULL: the unique key treats NULLs as distinct,
            // which would let several primary operations share a coordinate.
            command.Parameters.AddWithValue("$subject", operation.Subject ?? "");
            command.Parameters.AddWithValue("$subjectKind",
                OperationKinds.SubjectKind(operation.Kind));
            command.Parameters.AddWithValue("$status", operation.Status.ToString());
            // Both version parameters are bound whichever statement was chosen; the insert uses
            // only $newVersion.
            command.Parameters.AddWithValue("$oldVersion", operation.Version);
            command.Parameters.AddWithValue("$newVersion", newVersion);
            // The state carries steps without their payloads; Restore rejoins those from
            // OperationPayloads.
            command.Parameters.AddWithValue("$state",
                JsonSerializer.Serialize(ToState(operation), SqliteTaskRepository.Json));
            command.Parameters.AddWithValue("$created", SqliteDatabase.ToDb(operation.CreatedAt));
            command.Parameters.AddWithValue("$now", now);
            // Anything other than exactly one affected row means either an insert that hit an
            // existing row or a version mismatch.
            if (await command.ExecuteNonQueryAsync(ct) != 1)
                throw new ConcurrencyException(
                    $"Operation {operation.Id} was changed by someone else. Reload and retry.");
        }
        // Payloads are written only together with the initial insert; later saves in this method
        // do not touch OperationPayloads, so a step's stored request stays as first written.
        if (operation.Version == 0)
        {
            // write-once: each system's request is stored exactly once
            foreach (var step in operation.Steps.Where(s => s.Payload is not null))
            {
                await using var command = lease.Command(@"INSERT INTO OperationPayloads (OperationId, System, IdempotencyKey, Payload, PayloadSha256)
VALUES ($id, $system, $key, $payload, $sha);");
                command.Parameters.AddWithValue("$id", operation.Id.ToString());
                // Steps without a payload were skipped by the filter; each remaining one is stored
                // under its bare system name, the key Restore later looks up.
                command.Parameters.AddWithValue("$system", step.System.ToString());
                command.Parameters.AddWithValue("$key", step.IdempotencyKey);
                command.Parameters.AddWithValue("$payload", step.Payload!);
                command.Parameters.AddWithValue("$sha",
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(step.Payload!))));
                await command.ExecuteNonQueryAsync(ct);
            }
        }
        }, ct);
        // Reached only after the transaction delegate completes without throwing, so a rejected
        // save leaves the in-memory version unchanged.
        operation.MarkPersisted(newVersion);
    }

    /// <summary>
    /// Parameters are bound by fixed names: $p for the main value, $k for the kind and $s for the
    /// subject. A null argument leaves its parameter unbound, as ListAsync and ListUnfinishedAsync
    /// do with $p.
    /// </summary>
    private async Task<IReadOnlyList<OperationExecution>> QueryAsync(
        string sql, string? parameter, CancellationToken ct,
        string? kind = null, string? subject = null)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // All operation rows are buffered and the first reader disposed before the per-operation
        // payload queries, so only one reader is open on the lease at a time.
        var rows = new List<(string Id, int Version, string Json)>();
        await using (var command = lease.Command(sql))
        {
            if (parameter is not null) command.Parameters.AddWithValue("$p", parameter);
            if (kind is not null) command.Parameters.AddWithValue("$k", kind);
            if (subject is not null) command.Parameters.AddWithValue("$s", subject);
            await using var r = await command.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows.Add((r.GetString(0), r.GetInt32(1), r.GetString(2)));
        }
        var result = new List<OperationExecution>();
        foreach (var row in rows)
        {
            // Holds every payload row of the operation, attachments included, keyed by the System
            // column; a repeated key keeps the last value read.
            var payloads = new Dictionary<string, string>();
            await using (var command = lease.Command(
                "SELECT System, Payload FROM OperationPayloads WHERE OperationId = $id;"))
            {
                command.Parameters.AddWithValue("$id", row.Id);
                await using (var r = await command.ExecuteReaderAsync(ct))
                {
                    while (await r.ReadAsync(ct))
                        payloads[r.GetString(0)] = r.GetString(1);
                }
                // The Version column, not the JSON, supplies the operation's version.
                result.Add(Restore(
                    JsonSerializer.Deserialize<OperationState>(row.Json, SqliteTaskRepository.Json)!,
                    row.Version, payloads));
            }
        }
        return result;
    }

    /// <summary>
    /// Snapshots everything except payloads; each step's History is copied into a new list.
    /// </summary>
    private static OperationState ToState(OperationExecution o) => new(
        o.Id, o.TaskId, o.Kind, o.ParentId, o.Subject, o.CreatedAt,
        o.Steps.Select(s => new StepState(
            s.System, s.IdempotencyKey, s.Status, s.LastError,
            s.ExternalReference, s.SkipReason, s.History.ToList(), s.NotBefore,
            s.AwaitsPerson, s.ProviderStatus, s.ResumeTo)).ToList());

    /// <summary>
    /// Each step gets the payload stored under its bare system name, or null when there is none, so
    /// attachment rows keyed "System:name" are never given to a step.
    /// </summary>
    private static OperationExecution Restore(
        OperationState s, int version, IReadOnlyDictionary<string, string> payloads)
        => new(
            s.Id, s.TaskId, s.CreatedAt,
            s.Steps.Select(x => new ExternalStep(
                x.System, x.IdempotencyKey,
                payloads.GetValueOrDefault(x.System.ToString()),
                x.Status, x.LastError, x.ExternalReference, x.SkipReason,
                x.History, x.NotBefore, x.AwaitsPerson, x.ProviderStatus,
                x.ResumeTo)),
            s.Kind, s.ParentId, version, s.Subject);

    /// <summary>
    /// Shape of the JSON in the State column; Kind, ParentId and Subject also have their own
    /// columns, but Restore reads them from the JSON.
    /// </summary>
    private sealed record OperationState(
        Guid Id, Guid TaskId, OperationKind Kind, Guid? ParentId, string? Subject,
        DateTimeOffset CreatedAt, IReadOnlyList<StepState> Steps);

    /// <summary>
    /// The trailing parameters have defaults, so System.Text.Json fills them with null or false
    /// when the stored JSON lacks those properties.
    /// </summary>
    private sealed record StepState(
        ExternalSystem System, string IdempotencyKey, ExternalStepStatus Status,
        string? LastError, string? ExternalReference, string? SkipReason,
        IReadOnlyList<StepAttempt> History, DateTimeOffset? NotBefore = null,
        bool AwaitsPerson = false, string? ProviderStatus = null,
        ExternalStepStatus? ResumeTo = null);
}
