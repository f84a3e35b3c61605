/*
 * Persists ЭТрН documents in SQLite and rebuilds them as domain objects, using three child tables:
 * titles, an event log and action links. Every read goes through QueryAsync: it loads the document
 * rows first, then the titles and events of each document on the same lease, and hands all three
 * to EtrnDocument.Restore. SaveAsync goes the other way. It writes the document row, upserts every
 * title and appends only the events not yet stored, all inside one InTransactionAsync callback. It
 * then tells the document which Version is now stored, so the next save can be checked against it.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Etrn;
using ZennoZo.Domain.Etrn;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteEtrnRepository : IEtrnRepository
{
    /// <summary>
    /// Shared by every method here. Each call takes its own lease from it instead of holding a
    /// connection.
    /// </summary>
    private SqliteDatabase _db;

    /// <summary>
    /// The column order here is fixed by QueryAsync, which reads the columns by position 0 to 14.
    /// Adding or moving a column means changing both places.
    /// </summary>
    private const string Select =
        """
        SELECT Id, Draft, DraftSha256, OurRoles, Provider, ProviderDocumentId, Stage, CreatedAt, UpdatedAt, CancelReason, NextCheckAt, Version,
               Direction, ReceiptTaskId, WaybillUid
        FROM EtrnDocuments
        """;

    public SqliteEtrnRepository(SqliteDatabase db)
    {
        _db = db;
    }

    public async Task<EtrnDocument?> FindAsync(Guid id, CancellationToken ct = default)
    {
        // SingleOrDefault returns null when no row matches and throws if more than one row shares
        // the Id.
        return (await QueryAsync(Select + " WHERE Id = $id;", c => c.Parameters.AddWithValue("$id", id.ToString()), ct)).SingleOrDefault();
    }

    public async Task<EtrnDocument?> FindByStopAsync(Guid shipmentId, int stopSequence, CancellationToken ct = default)
    {
        // Cancelled and incoming documents are skipped. ORDER BY rowid together with
        // FirstOrDefault picks the earliest inserted row when several active outgoing documents
        // match the same stop.
        var rows = await QueryAsync(Select +
                                    " WHERE ShipmentId = $s AND StopSequence = $n AND Stage <> 'Cancelled' AND Direction = 'Outgoing' ORDER BY rowid;",
            c =>
            {
                c.Parameters.AddWithValue("$s", shipmentId.ToString());
                c.Parameters.AddWithValue("$n", stopSequence);
            }, ct);

        return rows.FirstOrDefault();
    }

    public async Task<EtrnDocument?> FindByGroupAsync(Guid shipmentId, string groupKey, CancellationToken ct = default)
    {
        // Unlike FindByStopAsync there is no ordering here. SingleOrDefault throws when two active
        // outgoing documents share a group key.
        var rows = await QueryAsync(Select +
                                    " WHERE ShipmentId = $s AND GroupKey = $g AND Stage <> 'Cancelled' AND Direction = 'Outgoing';",
            c =>
            {
                c.Parameters.AddWithValue("$s", shipmentId.ToString());
                c.Parameters.AddWithValue("$g", groupKey);
            }, ct);

        return rows.SingleOrDefault();
    }

    public async Task<EtrnDocument?> FindByProviderDocumentAsync(string provider, string providerDocumentId,
        CancellationToken ct = default)
    {
        // This lookup does not filter on Stage or Direction. SingleOrDefault throws if the same
        // provider document id was stored twice for one provider.
        var rows = await QueryAsync(Select + " WHERE Provider = $p AND ProviderDocumentId = $id;",
            c =>
            {
                c.Parameters.AddWithValue("$p", provider);
                c.Parameters.AddWithValue("$id", providerDocumentId);
            }, ct);

        return rows.SingleOrDefault();
    }

    public Task<IReadOnlyList<EtrnDocument>> ListByReceiptAsync(Guid taskId, CancellationToken ct = default)
    {
        // Returns the documents in creation order. An empty list comes back when nothing
        // references the task.
        return QueryAsync(Select + " WHERE ReceiptTaskId = $t ORDER BY CreatedAt;",
            c => c.Parameters.AddWithValue("$t", taskId.ToString()), ct);
    }

    public Task SaveAsync(EtrnDocument document, CancellationToken ct = default)
    {
        // The insert or update, the title upserts and the event appends all run inside this one
        // callback. Any exception thrown below leaves the callback before the remaining steps run.
        return _db.InTransactionAsync(async () =>
        {
            await using var lease = await _db.LeaseAsync(ct);
            var state = document.ToState();
            var id = state.Id.ToString();
            // Version 0 marks a document that has never been stored. The insert writes Version 1
            // literally, which matches the state.Version + 1 passed to MarkPersisted at the end.
            if (state.Version == 0)
                await ExecAsync(lease,
                    """
                    INSERT INTO EtrnDocuments (Id, ShipmentId, StopSequence, Number, ConsigneeName, ConsigneeInn, Draft, DraftSha256, FactsSha256,
                                               OurRoles, Provider, ProviderDocumentId, Stage, CancelReason, NextCheckAt, Version, CreatedAt, UpdatedAt,
                                               GroupKey, Direction, ReceiptTaskId, WaybillUid)
                    VALUES ($id, $shipment, $stop, $number, $cname, $cinn, $draft, $sha, $facts, $roles, $provider, $pid, $stage, $reason, $next, 1, $created, $updated,
                            $group, $direction, $receipt, $uid);
                    """, ct,
                    ("$id", id),
                    ("$shipment", document.ShipmentId.ToString()),
                    ("$stop", document.StopSequence),
                    ("$number", document.Number),
                    ("$cname", document.Draft.Consignee.Name),
                    ("$cinn", document.Draft.Consignee.Inn),
                    ("$draft", state.DraftJson),
                    ("$sha", state.DraftSha256),
                    ("$facts", document.Draft.FactsSha256),
                    ("$roles", string.Join(",", state.OurRoles)),
                    ("$provider", state.Provider),
                    ("$pid", state.ProviderDocumentId),
                    ("$stage", state.Stage.ToString()),
                    ("$reason", state.CancelReason),
                    ("$next", SqliteDatabase.ToDb(state.NextCheckAt)),
                    ("$created", SqliteDatabase.ToDb(state.CreatedAt)),
                    ("$updated", SqliteDatabase.ToDb(state.UpdatedAt)),
                    ("$group", document.GroupKey),
                    ("$direction", state.Direction.ToString()),
                    ("$receipt", state.ReceiptTaskId?.ToString()),
                    ("$uid", state.WaybillUid)
                );
            else
            {
                // ShipmentId, StopSequence, Number, the consignee, the draft and its hashes, and
                // GroupKey are written only on insert. After creation only the fields in this SET
                // clause change.
                await using var update = lease.Command(
                    """
                    UPDATE EtrnDocuments
                       SET Provider = $provider, ProviderDocumentId = $pid, Stage = $stage, CancelReason = $reason, NextCheckAt = $next,
                           UpdatedAt = $updated, ReceiptTaskId = $receipt, WaybillUid = $uid, Version = Version + 1
                     WHERE Id = $id AND Version = $version;
                    """
                );
                // Parameters are bound by name, so the order of these tuples does not matter.
                Bind(update,
                    ("$receipt", state.ReceiptTaskId?.ToString()),
                    ("$uid", state.WaybillUid),
                    ("$id", id),
                    ("$provider", state.Provider),
                    ("$pid", state.ProviderDocumentId),
                    ("$stage", state.Stage.ToString()),
                    ("$reason", state.CancelReason),
                    ("$next", SqliteDatabase.ToDb(state.NextCheckAt)),
                    ("$updated", SqliteDatabase.ToDb(state.UpdatedAt)),
                    ("$version", state.Version)
                );
                // This is an optimistic check. For example, a document loaded at Version 3 updates
                // only while the row is still at 3, and the row becomes 4. If another writer
                // already moved the row to 4, zero rows match and the exception stops the save
                // before titles or events are written.
                if (await update.ExecuteNonQueryAsync(ct) != 1)
                    throw new ConcurrencyException($"ЭТрН {document.Number} was changed by someone else; reload and try again.");
            }

            // Every title is rewritten on each save. The upsert key is (DocumentId, Kind), so a
            // document holds at most one row per kind. Kind, Role, Origin and CreatedAt keep their
            // first-written values. SignatureSha256 is computed here as an uppercase hex SHA-256
            // of the signature bytes, or left null when the title has no signature.
            foreach (var title in document.Titles.Select(t => t.ToState()))
                await ExecAsync(lease,
                    """
                    INSERT INTO EtrnTitles (DocumentId, Kind, Role, Origin, FileName, Xml, XmlSha256, Signature, SignatureSha256, CertificateThumbprint,
                                            Status, ProviderTitleId, ProviderStatus, CreatedAt, SignedAt, SubmittedAt, SettledAt, Attempts, NextAttemptAt, LastError)
                    VALUES ($doc, $kind, $role, $origin, $file, $xml, $xmlsha, $sig, $sigsha, $thumb,
                            $status, $ptid, $pstatus, $created, $signed, $submitted, $settled, $attempts, $nextat, $error)
                    ON CONFLICT (DocumentId, Kind) DO UPDATE SET
                        FileName = excluded.FileName, Xml = excluded.Xml, XmlSha256 = excluded.XmlSha256,
                        Signature = excluded.Signature, SignatureSha256 = excluded.SignatureSha256, CertificateThumbprint = excluded.CertificateThumbprint,
                        SignedAt = excluded.SignedAt, Status = excluded.Status, ProviderTitleId = excluded.ProviderTitleId,
                        ProviderStatus = excluded.ProviderStatus, SubmittedAt = excluded.SubmittedAt, SettledAt = excluded.SettledAt,
                        Attempts = excluded.Attempts, NextAttemptAt = excluded.NextAttemptAt, LastError = excluded.LastError;
                    """, ct,
                    ("$doc", id),
                    ("$kind", title.Kind.ToString()),
                    ("$role", EtrnStateMachine.RoleOf(title.Kind).ToString()),
                    ("$origin", title.Origin.ToString()),
                    ("$file", title.FileName),
                    ("$xml", title.Xml),
                    ("$xmlsha", title.XmlSha256),
                    ("$sig", title.Signature),
                    ("$sigsha", title.Signature == null ? null : Convert.ToHexString(SHA256.HashData(title.Signature))),
                    ("$thumb", title.CertificateThumbprint),
                    ("$status", title.Status.ToString()),
                    ("$ptid", title.ProviderTitleId),
                    ("$pstatus", title.ProviderStatus),
                    ("$created", SqliteDatabase.ToDb(title.CreatedAt)),
                    ("$signed", SqliteDatabase.ToDb(title.SignedAt)),
                    ("$submitted", SqliteDatabase.ToDb(title.SubmittedAt)),
                    ("$settled", SqliteDatabase.ToDb(title.SettledAt)),
                    ("$attempts", title.Attempts),
                    ("$nextat", SqliteDatabase.ToDb(title.NextAttemptAt)),
                    ("$error", title.LastError)
                );

            // COALESCE turns "no events yet" into 0, so the first save appends from the start of
            // the log.
            await using var seqCommand = lease.Command("SELECT COALESCE(MAX(Seq), 0) FROM EtrnEvents WHERE DocumentId = $id;");
            seqCommand.Parameters.AddWithValue("$id", id);
            // The scalar is converted with Convert.ToInt32 because SQLite hands integers back as
            // 64-bit values.
            var stored = Convert.ToInt32(await seqCommand.ExecuteScalarAsync(ct));
            // Only events with a Seq above the highest stored one are inserted, which keeps the
            // log append-only. For example, with 5 stored and events 1 to 7 in memory, only 6 and
            // 7 are written.
            foreach (var evt in document.EventsAfter(stored))
                await ExecAsync(lease,
                    """
                    INSERT INTO EtrnEvents (DocumentId, Seq, At, Kind, Title, Actor, Detail) VALUES ($doc, $seq, $at, $kind, $title, $actor, $detail);
                    """, ct,
                    ("$doc", id),
                    ("$seq", evt.Seq),
                    ("$at", SqliteDatabase.ToDb(evt.At)),
                    ("$kind", evt.Kind.ToString()),
                    ("$title", evt.Title?.ToString()),
                    ("$actor", evt.Actor),
                    ("$detail", evt.Detail)
                );

            // Runs only after every statement above has finished, so the in-memory version moves
            // forward only when the whole save got this far.
            document.MarkPersisted(state.Version + 1);
        }, ct);
    }

    public Task LinkActionAsync(Guid actionId, Guid documentId, EtrnTitleKind title, CancellationToken ct = default)
    {
        return _db.InTransactionAsync(async () =>
        {
            await using var lease = await _db.LeaseAsync(ct);
            // DO NOTHING means linking the same action to the same document again keeps the first
            // Title and LinkedAt.
            await ExecAsync(lease,
                """
                INSERT INTO EtrnActionLinks (ActionId, DocumentId, Title, LinkedAt) VALUES ($a, $d, $t, $at)
                ON CONFLICT (ActionId, DocumentId) DO NOTHING;
                """, ct,
                ("$a", actionId.ToString()), ("$d", documentId.ToString()), ("$t", title.ToString()),
                ("$at", SqliteDatabase.ToDb(DateTimeOffset.UtcNow)));
        }, ct);
    }

    public async Task<IReadOnlyList<Guid>> LinkedDocumentsAsync(Guid actionId, CancellationToken ct = default)
    {
        await using var lease = await _db.LeaseAsync(ct);
        // LinkedAt sets the order. rowid breaks ties between links written at the same timestamp.
        await using var c = lease.Command("SELECT DocumentId FROM EtrnActionLinks WHERE ActionId = $a ORDER BY LinkedAt, rowid;");
        c.Parameters.AddWithValue("$a", actionId.ToString());
        var ids = new List<Guid>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) ids.Add(Guid.Parse(r.GetString(0)));
        return ids;
    }

    public async Task<EtrnDocument?> FindByActionAsync(Guid actionId, CancellationToken ct = default)
    {
        var ids = await LinkedDocumentsAsync(actionId, ct);
        // Uses the earliest link only. It returns null either when nothing is linked or when
        // FindAsync finds no row for that id.
        return ids.Count == 0 ? null : await FindAsync(ids[0], ct);
    }

    public Task<IReadOnlyList<EtrnDocument>> ListAsync(Guid? shipmentId = null, int limit = 200,
        CancellationToken ct = default, EtrnDirection? direction = null)
    {
        // The "IS NULL OR" guards make each filter optional, so one statement serves both filtered
        // and unfiltered calls whenever the bound value is NULL. Results come newest first, with
        // rowid DESC ordering rows that share a CreatedAt.
        return QueryAsync(Select + " WHERE ($s IS NULL OR ShipmentId = $s) AND ($d IS NULL OR Direction = $d) ORDER BY CreatedAt DESC, rowid DESC LIMIT $limit;",
            c =>
            {
                c.Parameters.AddWithValue("$s", SqliteDatabase.ToDb(shipmentId?.ToString()));
                c.Parameters.AddWithValue("$d", SqliteDatabase.ToDb(direction?.ToString()));
                c.Parameters.AddWithValue("$limit", limit);
            }, ct);
    }

    /// <summary>
    /// Stage is stored as the enum's ToString text, so these nameof values match the stored column
    /// values exactly.
    /// </summary>
    private static readonly string[] Final = { nameof(EtrnDocumentStage.Completed), nameof(EtrnDocumentStage.Cancelled), nameof(EtrnDocumentStage.Refused) };

    public Task<IReadOnlyList<EtrnDocument>> ListOpenAsync(CancellationToken ct = default)
    {
        // Open means any stage other than Completed, Cancelled or Refused. The names are built
        // into the SQL text from the constants above rather than bound as parameters.
        return QueryAsync(Select + $" WHERE Stage NOT IN ({string.Join(", ", Final.Select(f => $"'{f}'"))}) ORDER BY CreatedAt;",
            _ => { }, ct);
    }

    private async Task<IReadOnlyList<EtrnDocument>> QueryAsync(string sql, Action<SqliteCommand> bind,
        CancellationToken ct)
    {
        // One lease serves the document query and the per-document title and event queries that
        // follow it.
        await using var lease = await _db.LeaseAsync(ct);

        var states = new List<EtrnDocumentState>();

        // The reader is disposed when this block ends, before TitlesAsync and EventsAsync run on
        // the same lease. This keeps only one reader open on the lease at a time.
        await using (var command = lease.Command(sql))
        {
            bind(command);
            await using var r = await command.ExecuteReaderAsync(ct);
            // Positions follow Select. OurRoles is split back from its comma-joined form: "A,B"
            // gives two roles, and an empty string gives an empty list because of
            // RemoveEmptyEntries. CreatedAt and UpdatedAt are assumed non-null, and a null
            // ReceiptTaskId stays null instead of being parsed.
            while (await r.ReadAsync(ct))
                states.Add(new EtrnDocumentState(
                    Guid.Parse(r.GetString(0)),
                    r.GetString(1),
                    r.GetString(2),
                    r.GetString(3).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<EtrnRole>).ToList(),
                    r.GetString(4),
                    SqliteDatabase.ReadString(r, 5),
                    Enum.Parse<EtrnDocumentStage>(r.GetString(6)),
                    SqliteDatabase.ReadDate(r, 7)!.Value,
                    SqliteDatabase.ReadDate(r, 8)!.Value,
                    SqliteDatabase.ReadString(r, 9),
                    SqliteDatabase.ReadDate(r, 10),
                    r.GetInt32(11),
                    Enum.Parse<EtrnDirection>(r.GetString(12)),
                    SqliteDatabase.ReadString(r, 13) is { } receipt ? Guid.Parse(receipt) : null,
                    SqliteDatabase.ReadString(r, 14)));
        }

        var result = new List<EtrnDocument>();
        // Each document costs two more queries, one for its titles and one for its events, so a
        // list of N documents issues 2N + 1 queries.
        foreach (var state in states)
            result.Add(EtrnDocument.Restore(state, await TitlesAsync(lease, state.Id, ct), await EventsAsync(lease, state.Id, ct)));
        return result;
    }

    private static async Task<IReadOnlyList<EtrnTitleState>> TitlesAsync(SqliteLease lease, Guid id, CancellationToken ct)
    {
        // Role and SignatureSha256 are written but not read back. No ORDER BY is given, so titles
        // come in whatever order SQLite returns them.
        await using var c = lease.Command(
            """
            SELECT Kind, Origin, FileName, Xml, XmlSha256, Signature, CertificateThumbprint, Status, ProviderTitleId, ProviderStatus,
                   CreatedAt, SignedAt, SubmittedAt, SettledAt, Attempts, NextAttemptAt, LastError
            FROM EtrnTitles WHERE DocumentId = $id;
            """);
        c.Parameters.AddWithValue("$id", id.ToString());
        var list = new List<EtrnTitleState>();
        await using var r = await c.ExecuteReaderAsync(ct);
        // Xml and Signature are read as raw byte arrays and stay null when the column is NULL.
        // CreatedAt is assumed always present, while the other dates may be null.
        while (await r.ReadAsync(ct))
            list.Add(new EtrnTitleState(
                Enum.Parse<EtrnTitleKind>(r.GetString(0)),
                Enum.Parse<EtrnTitleOrigin>(r.GetString(1)),
                SqliteDatabase.ReadString(r, 2),
                r.IsDBNull(3) ? null : (byte[])r[3],
                SqliteDatabase.ReadString(r, 4),
                r.IsDBNull(5) ? null : (byte[])r[5],
                SqliteDatabase.ReadString(r, 6),
                Enum.Parse<EtrnTitleStatus>(r.GetString(7)),
                SqliteDatabase.ReadString(r, 8),
                SqliteDatabase.ReadString(r, 9),
                SqliteDatabase.ReadDate(r, 10)!.Value,
                SqliteDatabase.ReadDate(r, 11),
                SqliteDatabase.ReadDate(r, 12),
                SqliteDatabase.ReadDate(r, 13),
                r.GetInt32(14),
                SqliteDatabase.ReadDate(r, 15),
                SqliteDatabase.ReadString(r, 16)));
        return list;
    }

    private static async Task<IReadOnlyList<EtrnEvent>> EventsAsync(SqliteLease lease, Guid id, CancellationToken ct)
    {
        // Ordering by Seq rebuilds the log in the same order it was appended, which EventsAfter
        // depends on when the next save decides what is new.
        await using var c = lease.Command("SELECT Seq, At, Kind, Title, Actor, Detail FROM EtrnEvents WHERE DocumentId = $id ORDER BY Seq;");
        c.Parameters.AddWithValue("$id", id.ToString());
        var list = new List<EtrnEvent>();
        await using var r = await c.ExecuteReaderAsync(ct);
        // A NULL Title column becomes a null title kind. Actor is read as a non-null string.
        while (await r.ReadAsync(ct))
            list.Add(new EtrnEvent(
                r.GetInt32(0),
                SqliteDatabase.ReadDate(r, 1)!.Value,
                Enum.Parse<EtrnEventKind>(r.GetString(2)),
                r.IsDBNull(3) ? null : Enum.Parse<EtrnTitleKind>(r.GetString(3)),
                r.GetString(4),
                SqliteDatabase.ReadString(r, 5)));
        return list;
    }

    /// <summary>
    /// The affected row count is ignored here. SaveAsync uses Bind with its own command instead
    /// when the count matters, as in the versioned update.
    /// </summary>
    private static async Task ExecAsync(SqliteLease lease, string sql, CancellationToken ct,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = lease.Command(sql);
        Bind(command, parameters);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Microsoft.Data.Sqlite rejects a parameter whose Value is null, so null values are sent as
    /// DBNull.Value, which SQLite stores as NULL.
    /// </summary>
    private static void Bind(SqliteCommand command, params (string Name, object? Value)[] parameters)
    {
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }
}
