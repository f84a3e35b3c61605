/*
 * Builds a support diagnostics ZIP in memory and returns it as a byte array. Each section becomes
 * its own entry: summary, redacted configuration, 1C probe, integration list, license, database
 * inventory, failed operations, backups, redacted log tails and a README. Each section that can
 * throw is run through Safe, so a failure turns into an error string inside that entry and does
 * not abort the archive. The schema version is read once and shared by the summary and the
 * database section. All entries are written before the archive is disposed, and the buffer is
 * copied out only after that.
 */
using System.Data;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using ZennoZo.Adapters.ChestnyZnak;
using ZennoZo.Agent.Endpoints;
using ZennoZo.Agent.Security;
using ZennoZo.Agent.Setup;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.OneC;
using ZennoZo.Application.Regulation;
using ZennoZo.Domain.Sync;
using ZennoZo.Infrastructure.Sqlite;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Maintenance;

/// <summary>
/// Пакет диагностики для поддержки. Собирается на ОС Агента: состояние БД и
/// миграций, статус 1С и интеграций, ошибки обмена, задания и операции, последние журналы
/// и версии. Пароли, PIN-коды и токены телефонов заменяются ***REDACTED***.
/// Архив не содержит самой БД: в ней накопленные данные подключений (пути к файловым базам),
/// а сам файл занят SQLite — в поддержку уходят выгруженные из неё данные.
/// </summary>
public sealed partial class DiagnosticsBundle
{
    /// <summary>Сколько последних журнальных файлов (по одному на день) попадает в архив.</summary>
    private const int LogDays = 3;

    /// <summary>
    /// At most 2048 × 1024 = 2,097,152 bytes are taken from the end of each log file; ReadTail
    /// drops everything before that.
    /// </summary>
    private const int MaxLogBytes = 2048 * 1024;

    /// <summary>Разделы appsettings диагностики: всё, кроме БД и сертификата.</summary>
    public static readonly string[] ConfigSections =
        ["Agent", "OneC", "ChestnyZnak", "Etrn", "Edo", "Mercury", "Updates", "Setup", "Backup", "Licensing", "Logging", "Kestrel"];

    private readonly IConfiguration configuration;

    private readonly IOptions<AgentOptions> options;

    private readonly SqliteDatabase database;

    private readonly OneCIntegration oneC;

    private readonly IChestnyZnakAdapter chestnyZnak;

    private readonly IEtrnOperatorAdapter etrn;

    private readonly IMercuryAdapter mercury;

    private readonly IOperationRepository operations;

    private readonly BackupService backups;

    private readonly AgentRuntime runtime;

    private readonly AgentInstallation installation;

    private readonly SetupService setup;

    private readonly IClock clock;

    /// <summary>
    /// Optional dependency; when it is null, BuildAsync writes no license.json at all.
    /// </summary>
    private readonly LicenseService? licences;

    public DiagnosticsBundle(
        IConfiguration configuration,
        IOptions<AgentOptions> agent,
        SqliteDatabase database,
        OneCIntegration oneC,
        IChestnyZnakAdapter chestnyZnak,
        IEtrnOperatorAdapter etrn,
        IMercuryAdapter mercury,
        IOperationRepository operations,
        BackupService backups,
        AgentRuntime runtime,
        AgentInstallation installation,
        SetupService setup,
        IClock clock,
        LicenseService? licences = null)
    {
        this.configuration = configuration;
        options = agent;
        this.database = database;
        this.oneC = oneC;
        this.chestnyZnak = chestnyZnak;
        this.etrn = etrn;
        this.mercury = mercury;
        this.operations = operations;
        this.backups = backups;
        this.runtime = runtime;
        this.installation = installation;
        this.setup = setup;
        this.clock = clock;
        this.licences = licences;
    }

    /// <summary>Имя архива: «zennozo-diagnostics-WS-S01-20260516-103355.zip».</summary>
    public string FileName(DateTimeOffset now) => $"zennozo-diagnostics-{Environment.MachineName}-{now.ToLocalTime():yyyyMMdd-HHmmss}.zip";

    /// <summary>Каталог журналов: как его записывает Serilog (<see cref="AgentOptions.ResolveDataDirectory"/>/logs).</summary>
    public string LogDirectory => Path.Combine(options.Value.ResolveDataDirectory(), "logs");

    /// <summary>
    /// Собирает архив. Любой раздел, который не поддался сбору, не обрушивает архив целиком: в нём
    /// остаётся причина — диагностика нужна именно когда что-то сломано.
    /// </summary>
    public async Task<byte[]> BuildAsync(CancellationToken ct = default)
    {
        // The clock is read once, so generatedAt and the uptime calculation use the same instant.
        var agent = options.Value;
        var now = clock.UtcNow;

        var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed. Disposal
        // writes the central directory, which is why ToArray runs after this block ends.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // If reading fails, schema.Value is null. Null then flows into summary.json, the
            // migration flags and database.json.
            var schema = await Safe<long?>(async () => await database.ReadSchemaVersionAsync(ct));

            // The uptime format gives days.hours:minutes:seconds; for example, 1 day 2 h 3 min 4 s
            // becomes "1.02:03:04".
            Add(zip, "summary.json", new
            {
                generatedAt = now,
                agentVersion = DeviceApi.AgentVersion,
                name = agent.Name,
                agentId = installation.IdText,
                machine = Environment.MachineName,
                system = RuntimeInformation.OSDescription,
                architecture = RuntimeInformation.OSArchitecture.ToString(),
                framework = RuntimeInformation.FrameworkDescription,
                process = RuntimeInformation.ProcessArchitecture.ToString(),
                serviceMode = agent.ServiceMode,
                account = $"{Environment.UserDomainName}\\{Environment.UserName}",
                pid = runtime.ProcessId,
                startedAt = runtime.StartedAt,
                uptime = (now - runtime.StartedAt).ToString(@"d\.hh\:mm\:ss"),
                dataDirectory = agent.ResolveDataDirectory(),
                schemaVersion = schema.Value,
                latestSchemaVersion = SqliteDatabase.LatestSchemaVersion
            });

            // Only the sections listed in ConfigSections are exported, after SecretRedactor has
            // masked their values.
            Add(zip, "config.json", SecretRedactor.Configuration(configuration, ConfigSections));
            Add(zip, "health.json", new { status = "ok", service = "ZennoZo.Agent", version = DeviceApi.AgentVersion });

            // The linked source cancels either when the caller cancels or after 20 seconds. Either
            // way the resulting exception is caught by Safe and recorded as the error of
            // onec.json.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                var probe = await Safe(() => oneC.CheckAsync(false, timeout.Token));

                // When the probe succeeds, its error text is redacted before it is written. When
                // the probe throws, the entry holds only the Safe error string.
                Add(zip, "onec.json", probe.Value is { } status
                    ? new
                    {
                        status.Adapter,
                        status.Reachable,
                        error = Redact(status.Error),
                        status.CheckedAt,
                        status.ElapsedMs,
                        status.Capabilities
                    }
                    : (object)new { error = probe.Error });
            }

            // Где сейчас стоит интерфейс и что с ним: диагностика по этому компьютеру должна
            // различать «расширения стоят, но база перестала его видеть» и «не ставили никогда».
            Add(zip, "onec-package.json", new { infoBase = setup.InfoBaseView(), probe = setup.OneCPackageView() });

            // apiVersion and apiVerifiedAt are filled only when the integration instance is the
            // concrete ChestnyZnakAdapter type; for the other two adapters they are null.
            Add(zip, "integrations.json", new IRegulatoryIntegration[] { chestnyZnak, etrn, mercury }.Select(
                i => new
                {
                    i.System,
                    i.Provider,
                    i.IsConfigured,
                    i.Capabilities,
                    apiVersion = i is ChestnyZnakAdapter ? "738.0" : null,
                    apiVerifiedAt = i is ChestnyZnakAdapter ? ChestnyZnakAdapter.ApiVerifiedAt.ToString("yyyy-MM-dd") : null
                }));

            if (licences is not null)
            {
                // Reading Current inside the lambda means an exception from the property getter is
                // caught by Safe instead of escaping BuildAsync.
                var license = await Safe(() => Task.FromResult(licences.Current));

                // licenseId falls back to InvalidLicenseId when no license is present. Anchors and
                // history are read directly here, outside Safe.
                Add(zip, "license.json", license.Value is { } snapshot
                    ? new
                    {
                        status = snapshot.StatusName,
                        label = snapshot.Label,
                        newWorkAllowed = snapshot.NewWorkAllowed,
                        licenseId = snapshot.License?.LicenseId ?? snapshot.InvalidLicenseId,
                        plan = snapshot.License?.Document.Plan,
                        validUntil = snapshot.ValidUntil,
                        graceEndsAt = snapshot.GraceEndsAt,
                        daysLeft = snapshot.DaysLeft,
                        evaluation = snapshot.Evaluation,
                        features = snapshot.Features.Select(LicenseFeatures.Code),
                        limits = snapshot.Limits,
                        highestObservedUtc = snapshot.HighestObservedUtc,
                        rollback = snapshot.Rollback,
                        releasedLicenseId = snapshot.ReleasedLicenseId,
                        problem = snapshot.Problem,
                        anchors = licences.Anchors.Select(a => new { store = a.Store, status = a.Status.ToString() }),
                        history = licences.History().Select(h => new
                        {
                            h.Seq, h.LicenseId, h.InstalledAt, h.KeyId, h.DocumentSha256, h.InEffect, h.Released, h.Problem
                        })
                    }
                    : (object)new { error = license.Error });
            }

            // The nullable schema from the start of the build is passed in, so an unknown version
            // marks no migration as applied.
            Add(zip, "database.json", await DatabaseSnapshotAsync(schema.Value, ct));

            Add(zip, "operations-failed.json", await FailedOperationsAsync(ct));

            // Reports the backup directory, the Enabled and Keep options, and whatever
            // backups.List returns.
            Add(zip, "backups.json", new { directory = backups.Directory, backups.Options.Enabled, backups.Options.Keep, list = backups.List() });

            // Each log entry holds at most the last MaxLogBytes of its file, passed through text
            // redaction. Logs are written as UTF-8 without a BOM.
            foreach (var file in RecentLogs())
            {
                // The writer is disposed at the end of each iteration. This matters because in
                // Create mode a ZipArchive cannot create a new entry while another entry's stream
                // is still open.
                var entry = zip.CreateEntry("logs/" + Path.GetFileName(file), CompressionLevel.Optimal);
                await using var content = new StreamWriter(entry.Open(), new System.Text.UTF8Encoding(false));
                await content.WriteAsync(SecretRedactor.RedactText(ReadTail(file, MaxLogBytes)));
            }

            // The README is written as UTF-8 with a BOM, unlike the log entries.
            var readme = zip.CreateEntry("README.txt");
            await using var readmeStream = new StreamWriter(readme.Open(), new System.Text.UTF8Encoding(true));
            await readmeStream.WriteAsync(
                "СкладСкан — диагностика Агента." + "\r\n" +
                "Внутри: версии, ОС, конфигурация (пароли, PIN, токены заменены на ***REDACTED***), версия схемы и миграции," + "\r\n" +
                "состояние 1С и интеграций, количество заданий и операций по статусам, ошибки обмена, журналы за последние дни." + "\r\n" +
                "НЕ включены: база данных, TLS-сертификат и закрытые ключи, токены телефонов, пароли, PIN-коды.");
        }

        // Copies the finished archive out of the buffer; this is valid only after the using block
        // above has closed the ZipArchive.
        return buffer.ToArray();
    }

    /// <summary>
    /// Инвентарь таблиц (по спискам из скриптов миграций) и распределение состояний.
    /// Только COUNT — без содержимого записей: локальные данные мы не просматриваем.
    /// </summary>
    private async Task<object> DatabaseSnapshotAsync(long? schema, CancellationToken ct)
    {
        // Each migration script becomes version i + 1. With schema = 5, scripts 1 to 5 get
        // changedByOlderMigration = true and later ones false; a null schema makes the comparison
        // false for every script. The sequence is lazy and is only evaluated when Add serializes
        // it.
        var migrations = SqliteDatabase.MigrationScripts.Select((sql, i) => new
        {
            version = i + 1,
            changedByOlderMigration = i + 1 <= schema,
            tables = TableStatement().Matches(sql).Select(m => m.Groups[1].Value).Distinct().ToArray()
        });

        var snapshot = await Safe(async () =>
        {
            // The lease is disposed in the finally block even if a query throws, and Safe then
            // turns that exception into counts = null plus an error.
            var lease = await database.LeaseAsync(ct);
            try
            {
                var tables = new List<string>();
                // Lists user tables by name and skips SQLite's internal sqlite_ tables.
                var cmd = lease.Command("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;");
                await using (cmd) await using (var r = await cmd.ExecuteReaderAsync(ct))
                    while (await r.ReadAsync(ct))
                        tables.Add(r.GetString(0));

                var rows = new SortedDictionary<string, long>();
                foreach (var t in tables)
                {
                    // The table name is quoted as an identifier, with embedded double quotes
                    // doubled; a table named a"b becomes "a""b". Only row counts are read, never
                    // row contents.
                    cmd = lease.Command($"SELECT COUNT(*) FROM \"{t.Replace("\"", "\"\"")}\";");
                    await using (cmd)
                        rows[t] = (long)(await cmd.ExecuteScalarAsync(ct))!;
                }

                // Each breakdown is queried only if the table exists in the list gathered above,
                // using an exact case-sensitive name match; otherwise it is null.
                var tasksByStatus = tables.Contains("Tasks") ? await GroupAsync(lease, "SELECT Status, COUNT(*) FROM Tasks GROUP BY Status;", ct) : null;
                var tasksByType = tables.Contains("Tasks") ? await GroupAsync(lease, "SELECT Type, COUNT(*) FROM Tasks GROUP BY Type;", ct) : null;
                var operationsByStatus = tables.Contains("Operations") ? await GroupAsync(lease, "SELECT Status, COUNT(*) FROM Operations GROUP BY Status;", ct) : null;
                var operationsByKind = tables.Contains("Operations") ? await GroupAsync(lease, "SELECT Kind, COUNT(*) FROM Operations GROUP BY Kind;", ct) : null;
                // Devices are grouped into two buckets: 'active' where RevokedAt is NULL and
                // 'revoked' otherwise.
                var devices = tables.Contains("Devices") ? await GroupAsync(lease, "SELECT CASE WHEN RevokedAt IS NULL THEN 'active' ELSE 'revoked' END, COUNT(*) FROM Devices GROUP BY 1;", ct) : null;

                return new { tables = rows, tasksByStatus, tasksByType, operationsByStatus, operationsByKind, devices };
            }
            finally
            {
                await lease.DisposeAsync();
            }
        });

        return new
        {
            path = database.DatabasePath,
            sizeBytes = File.Exists(database.DatabasePath) ? new FileInfo(database.DatabasePath).Length : 0L,
            schemaVersion = schema,
            latestSchemaVersion = SqliteDatabase.LatestSchemaVersion,
            migrations,
            counts = snapshot.Value,
            error = snapshot.Error
        };
    }

    /// <summary>
    /// Expects rows shaped as (key, count). A NULL key is stored as "(null)" and any other key
    /// through its ToString. If two keys have the same text, the later row overwrites the earlier
    /// one.
    /// </summary>
    private static async Task<SortedDictionary<string, long>> GroupAsync(SqliteLease lease, string sql, CancellationToken ct)
    {
        var result = new SortedDictionary<string, long>();
        var cmd = lease.Command(sql);
        await using (cmd)
        await using (var r = await cmd.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct))
                result[r.IsDBNull(0) ? "(null)" : r.GetValue(0).ToString()!] = r.GetInt64(1);
        return result;
    }

    private async Task<object> FailedOperationsAsync(CancellationToken ct)
    {
        // Calls ListAsync with 1000. If that call fails, the entry holds only the error string.
        var page = await Safe(() => operations.ListAsync(1000, ct));
        if (page.Value == null) return new { error = page.Error };

        // Keeps operations that are PartiallyFailed, or that have at least one step marked Failed
        // or Uncertain.
        return page.Value
            .Where(op => op.Status == OperationStatus.PartiallyFailed
                         || op.Steps.Any(s => s.Status is ExternalStepStatus.Failed or ExternalStepStatus.Uncertain))
            .Select(op =>
            {
                var dto = OperationDto.From(op, null);
                // The with-expression yields a DTO whose LastError has passed through text
                // redaction.
                return dto with { LastError = Redact(dto.LastError) };
            })
            .ToList();
    }

    /// <summary>Файлы журнала за последние дни (Serilog: «agent-20260516.log»).</summary>
    private IEnumerable<string> RecentLogs()
    {
        // A missing log directory yields no log entries at all instead of an exception.
        if (!Directory.Exists(LogDirectory))
            return Array.Empty<string>();

        // Serilog file names carry the date as digits, so sorting names in descending order puts
        // the newest files first; Take keeps the LogDays most recent.
        return Directory.EnumerateFiles(LogDirectory, "agent-*.log")
            .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Take(LogDays);
    }

    /// <summary>Хвост файла: свежее важнее, архив от этого не разбухнет.</summary>
    public static string ReadTail(string path, int maxBytes = MaxLogBytes)
    {
        // The file is opened with ReadWrite and Delete sharing so it can still be read while the
        // logger holds it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // For a 3,000,000-byte file with the default limit, start = 3,000,000 − 2,097,152 =
        // 902,848. Smaller files are read from offset 0.
        var start = Math.Max(0, stream.Length - maxBytes);
        stream.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var text = reader.ReadToEnd();
        // When bytes were skipped, a marker line stating how many is placed in front of the text.
        return start > 0 ? $"[… first {start} bytes cut …]{Environment.NewLine}{text}" : text;
    }

    /// <summary>
    /// Null passes through unchanged; any other text goes through SecretRedactor.RedactText.
    /// </summary>
    private static string? Redact(string? text) => text is null ? null : SecretRedactor.RedactText(text);

    private static void Add(ZipArchive zip, string name, object content)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Serializes the object with the JSON options defined in BackupArchive.Json. The entry
        // stream is disposed on return, before the caller opens the next entry.
        JsonSerializer.Serialize(stream, content, BackupArchive.Json);
    }

    /// <summary>
    /// Раздел бандла не должен обрушивать всё сообщение: ошибка попадает
    /// в сам бандл как причина, по которой раздел не собран.
    /// </summary>
    private static async Task<Outcome<T>> Safe<T>(Func<Task<T>> work)
    {
        try
        {
            return new(await work(), null);
        }
        catch (Exception e)
        {
            // Any exception, cancellation included, becomes "TypeName: message", redacted like log
            // text. Value stays default, so callers test Value for null to detect failure.
            return new(default, Redact($"{e.GetType().Name}: {e.Message}"));
        }
    }

    /// <summary>
    /// On success Error is null; on failure Value is default and Error holds the redacted reason.
    /// </summary>
    private readonly record struct Outcome<T>(T? Value, string? Error);

    /// <summary>
    /// Captures the first word after CREATE TABLE or ALTER TABLE, case-insensitively.
    /// DatabaseSnapshotAsync uses these matches to list the tables each migration script touches.
    /// </summary>
    [GeneratedRegex(@"(?:CREATE TABLE|ALTER TABLE)\s+(\w+)", RegexOptions.IgnoreCase)]
    private static partial Regex TableStatement();
}
