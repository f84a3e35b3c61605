/*
 * Persists inbound EDO documents in a SQLite EdoDocuments table, keyed by Id and deduplicated on
 * Provider plus DocflowId. The parsed UpdDocument is stored as JSON in the Document column beside
 * the raw XML bytes and the optional seller signature bytes. All reads go through QueryAsync,
 * which builds the rows back into EdoInboxDocument from the shared Select column list. After
 * insertion, only the task match and the provider status are changed.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZennoZo.Application.Edo;
using ZennoZo.Domain.Edo;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteEdoRepository(SqliteDatabase db) : IEdoRepository
{
    /// <summary>
    /// Writes property names in camelCase and enums as their names. The relaxed encoder leaves
    /// non-ASCII text unescaped in the stored JSON. The same options deserialize the Document
    /// column, so changing them affects reading of rows already stored.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The positions in this list are the indexes QueryAsync reads. Number, DocumentDate, SellerInn
    /// and SellerName are written on insert but not selected; on read they come back only through
    /// the Document JSON.
    /// </summary>
    private const string Select = """
        SELECT Id, Provider, DocflowId, DocumentId, FileName, FileId, FileDate, FileTime, Xml, XmlSha256, SellerSignature, Document,
               ProviderStatus, ReceivedAt, TaskId, MatchedBy, MatchedAt, MatchReason
        FROM EdoDocuments
        """;

    /// <summary>
    /// SingleOrDefault gives null when no row matches and throws if more than one does.
    /// </summary>
    public async Task<EdoInboxDocument?> FindAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync(Select + " WHERE Id = $id;", c => c.Parameters.AddWithValue("$id", id.ToString()), ct)).SingleOrDefault();

    /// <summary>
    /// SQLite accepts ON CONFLICT (Provider, DocflowId) in InsertAsync only with a unique index on
    /// that pair, so this lookup finds at most one row.
    /// </summary>
    public async Task<EdoInboxDocument?> FindByDocflowAsync(string provider, string docflowId, CancellationToken ct = default) =>
        (await QueryAsync(Select + " WHERE Provider = $p AND DocflowId = $d;", c =>
        {
            c.Parameters.AddWithValue("$p", provider);
            c.Parameters.AddWithValue("$d", docflowId);
        }, ct)).SingleOrDefault();

    /// <summary>
    /// A null taskId binds $t so the predicate drops the task filter and lists every document.
    /// Limit is clamped, e.g. 0 becomes 1 and 10000 becomes 5000. rowid breaks ties between rows
    /// with equal ReceivedAt, newest insert first.
    /// </summary>
    public Task<IReadOnlyList<EdoInboxDocument>> ListAsync(Guid? taskId = null, int limit = 200, CancellationToken ct = default) =>
        QueryAsync(Select + " WHERE ($t IS NULL OR TaskId = $t) ORDER BY ReceivedAt DESC, rowid DESC LIMIT $limit;", c =>
        {
            c.Parameters.AddWithValue("$t", SqliteDatabase.ToDb(taskId?.ToString()));
            c.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
        }, ct);

    /// <summary>
    /// Returns true only when a row was written. A second insert with the same Provider and
    /// DocflowId hits DO NOTHING, affects zero rows and returns false, and the stored row stays as
    /// it was.
    /// </summary>
    public async Task<bool> InsertAsync(EdoInboxDocument d, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var c = lease.Command("""
            INSERT INTO EdoDocuments (Id, Provider, DocflowId, DocumentId, FileName, FileId, FileDate, FileTime, Number, DocumentDate, SellerInn,
                                      SellerName, Xml, XmlSha256, SellerSignature, Document, ProviderStatus, ReceivedAt, TaskId, MatchedBy, MatchedAt, MatchReason)
            VALUES ($id, $provider, $docflow, $document, $fileName, $fileId, $fileDate, $fileTime, $number, $date, $sellerInn, $sellerName, $xml, $sha,
                    $signature, $parsed, $status, $received, $task, $by, $at, $reason)
            ON CONFLICT (Provider, DocflowId) DO NOTHING;
            """);
        c.Parameters.AddWithValue("$id", d.Id.ToString());
        c.Parameters.AddWithValue("$provider", d.Provider);
        c.Parameters.AddWithValue("$docflow", d.DocflowId);
        c.Parameters.AddWithValue("$document", d.DocumentId);
        c.Parameters.AddWithValue("$fileName", d.FileName);
        c.Parameters.AddWithValue("$fileId", d.FileId);
        // Dates are stored as yyyy-MM-dd invariant text, the exact format QueryAsync parses back;
        // for example 5 March 2024 is stored as 2024-03-05.
        c.Parameters.AddWithValue("$fileDate", d.FileDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        c.Parameters.AddWithValue("$fileTime", d.FileTime);
        c.Parameters.AddWithValue("$number", d.Document.Number);
        c.Parameters.AddWithValue("$date", d.Document.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        c.Parameters.AddWithValue("$sellerInn", SqliteDatabase.ToDb(d.Document.Seller.Inn));
        c.Parameters.AddWithValue("$sellerName", d.Document.Seller.Name);
        // The raw XML is bound with an explicit Blob type, so the bytes are stored as a BLOB and
        // QueryAsync reads them back with a byte[] cast.
        c.Parameters.Add("$xml", SqliteType.Blob).Value = d.Xml;
        c.Parameters.AddWithValue("$sha", d.XmlSha256);
        // A missing signature becomes DBNull, which QueryAsync turns back into null with its
        // IsDBNull check.
        c.Parameters.Add("$signature", SqliteType.Blob).Value = (object?)d.SellerSignature ?? DBNull.Value;
        // The full parsed document is kept as JSON; the separate Number, date and seller columns
        // above hold copies of some of its fields.
        c.Parameters.AddWithValue("$parsed", JsonSerializer.Serialize(d.Document, Json));
        c.Parameters.AddWithValue("$status", SqliteDatabase.ToDb(d.ProviderStatus));
        c.Parameters.AddWithValue("$received", SqliteDatabase.ToDb(d.ReceivedAt));
        c.Parameters.AddWithValue("$task", SqliteDatabase.ToDb(d.TaskId?.ToString()));
        c.Parameters.AddWithValue("$by", SqliteDatabase.ToDb(d.MatchedBy));
        c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(d.MatchedAt));
        c.Parameters.AddWithValue("$reason", SqliteDatabase.ToDb(d.MatchReason));
        return await c.ExecuteNonQueryAsync(ct) == 1;
    }

    /// <summary>
    /// Overwrites any earlier match without condition. Passing a null taskId clears the link but
    /// still records who, why and when.
    /// </summary>
    public async Task SetMatchAsync(Guid id, Guid? taskId, string by, string reason, DateTimeOffset at, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var c = lease.Command("UPDATE EdoDocuments SET TaskId = $task, MatchedBy = $by, MatchedAt = $at, MatchReason = $reason WHERE Id = $id;");
        c.Parameters.AddWithValue("$id", id.ToString());
        c.Parameters.AddWithValue("$task", SqliteDatabase.ToDb(taskId?.ToString()));
        c.Parameters.AddWithValue("$by", by);
        c.Parameters.AddWithValue("$at", SqliteDatabase.ToDb(at));
        c.Parameters.AddWithValue("$reason", reason);
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// A null status is passed through ToDb, so the status column can be set back to empty as well
    /// as changed.
    /// </summary>
    public async Task SetStatusAsync(Guid id, string? providerStatus, CancellationToken ct = default)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var c = lease.Command("UPDATE EdoDocuments SET ProviderStatus = $s WHERE Id = $id;");
        c.Parameters.AddWithValue("$id", id.ToString());
        c.Parameters.AddWithValue("$s", SqliteDatabase.ToDb(providerStatus));
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// bind adds the parameters the caller's SQL names before execution. Every row is read into
    /// memory before the lease is released.
    /// </summary>
    private async Task<IReadOnlyList<EdoInboxDocument>> QueryAsync(string sql, Action<SqliteCommand> bind, CancellationToken ct)
    {
        await using var lease = await db.LeaseAsync(ct);
        await using var c = lease.Command(sql);
        bind(c);
        var result = new List<EdoInboxDocument>();
        await using var r = await c.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Argument order must match both the Select column order and the EdoInboxDocument
            // constructor.
            result.Add(new EdoInboxDocument(
                Guid.Parse(r.GetString(0)),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.GetString(5),
                DateOnly.ParseExact(r.GetString(6), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None),
                r.GetString(7),
                (byte[])r.GetValue(8),
                r.GetString(9),
                r.IsDBNull(10) ? null : (byte[])r.GetValue(10),
                JsonSerializer.Deserialize<UpdDocument>(r.GetString(11), Json)!,
                SqliteDatabase.ReadString(r, 12),
                SqliteDatabase.ReadDate(r, 13)!.Value,
                r.IsDBNull(14) ? null : Guid.Parse(r.GetString(14)),
                SqliteDatabase.ReadString(r, 15),
                SqliteDatabase.ReadDate(r, 16),
                SqliteDatabase.ReadString(r, 17)));
        }
        return result;
    }
}
