/*
 * Builds and restores portable backup zips of the Agent's data: a SQLite database snapshot plus
 * identity files, each listed in a JSON manifest with its size and SHA-256. Snapshot copies a
 * database through SQLite's online backup, and Write hashes the given files, zips them with the
 * manifest into a ".part" file and then moves it into place. Restore holds the data directory lock
 * throughout. It extracts every listed entry and checks hashes, schema version and integrity
 * before touching live data. Only then does it set the current files aside, replace the database
 * and identity files, and park any config folder for the operator.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using ZennoZo.Infrastructure.Sqlite;

namespace ZennoZo.Agent.Maintenance;

/// <summary>A portable .zip: snapshot of the database + certificate + Agent facts.</summary>
public static class BackupArchive
{
    /// <summary>
    /// Entry names inside the archive; Restore also uses the database and identity names as file
    /// names directly under the data directory.
    /// </summary>
    public const string DatabaseFile = "zennozo.db";
    public const string CertificateFile = "agent-tls.pfx";
    public const string InstallationFile = "agent-id.json";
    public const string ManifestFile = "manifest.json";
    public const string ConfigFolder = "config/";

    /// <summary>The identity files that move together on restore.</summary>
    public static readonly string[] IdentityFiles = [CertificateFile, InstallationFile];

    /// <summary>
    /// Shared by Write and ReadManifest so both sides agree: the Web defaults give camelCase names
    /// and case-insensitive reading, and null properties are left out of the written manifest.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Pooling is off, so disposing a connection from here releases the file instead of parking it
    /// in a pool, and later steps can delete or move the file. The default ReadWrite mode does not
    /// create a missing file.
    /// </summary>
    internal static SqliteConnection Open(string path, SqliteOpenMode mode = SqliteOpenMode.ReadWrite) =>
        new(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false,
        }.ToString());

    /// <summary>An online copy from an open connection; the snapshot is one journal-mode flip away from self-contained.</summary>
    public static void Snapshot(SqliteConnection source, string targetPath)
    {
        // Removing any existing file first means the backup always writes into a brand-new
        // database at the target path.
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        using (var destination = Open(targetPath, SqliteOpenMode.ReadWriteCreate))
        {
            destination.Open();
            // Online backup: pages are copied from the open source connection, so the source can
            // be the Agent's live connection.
            source.BackupDatabase(destination);
            using var command = destination.CreateCommand();
            // The copy keeps the source's journal mode. Switching to DELETE folds any WAL content
            // into the main file, so the snapshot is a single file that opens without -wal or -shm
            // companions.
            command.CommandText = "PRAGMA journal_mode = DELETE;";
            command.ExecuteNonQuery();
        }
    }

    public static void Snapshot(string sourcePath, string targetPath)
    {
        // Read-only open: a missing source file fails here rather than being created empty.
        using var source = Open(sourcePath, SqliteOpenMode.ReadOnly);
        source.Open();
        Snapshot(source, targetPath);
    }

    /// <summary>
    /// Returns 0 when there is no SchemaVersion table, so a database older than version tracking
    /// counts as the oldest schema.
    /// </summary>
    public static long ReadSchemaVersion(string databasePath)
    {
        using var connection = Open(databasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'SchemaVersion';";
        if (command.ExecuteScalar() is null)
        {
            return 0;
        }

        command.CommandText = "SELECT Version FROM SchemaVersion;";
        // SQLite integers come back as long. An empty table or a NULL value yields null, which
        // also maps to 0.
        return command.ExecuteScalar() is long version ? version : 0;
    }

    public static string IntegrityCheck(string databasePath)
    {
        using var connection = Open(databasePath, SqliteOpenMode.ReadOnly);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check's first row is "ok" for a sound database, otherwise the first problem
        // found. "?" covers a missing or non-string result, and Restore rejects anything but "ok".
        return command.ExecuteScalar() as string ?? "?";
    }

    /// <summary>
    /// Uppercase hex, 64 characters; Restore compares case-insensitively, so lowercase hashes in a
    /// manifest still match.
    /// </summary>
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static BackupManifest Write(string zipPath, IReadOnlyList<(string Name, string Path)> files, long schemaVersion, string trigger, DateTimeOffset createdAt)
    {
        // Each tuple is the entry name inside the zip and the file on disk. Sizes and hashes are
        // taken from the disk files before any zipping.
        var entries = files.Select(f => new BackupFileEntry(f.Name, new FileInfo(f.Path).Length, Sha256(f.Path))).ToList();
        var manifest = new BackupManifest(
            "zennozo-backup/1",
            Endpoints.DeviceApi.AgentVersion,
            schemaVersion,
            createdAt,
            Environment.MachineName,
            trigger,
            entries);

        // The archive is built under a temporary name, so an existing archive at zipPath is
        // replaced only once a complete zip exists.
        var tempPath = zipPath + ".part";
        using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
        {
            foreach (var (name, path) in files)
            {
                zip.CreateEntryFromFile(path, name, CompressionLevel.Optimal);
            }

            // The manifest goes in last. Its entry stream must close before the archive is
            // disposed.
            using var entry = zip.CreateEntry(ManifestFile).Open();
            JsonSerializer.Serialize(entry, manifest, Json);
        }

        // Runs after the archive is disposed, when the zip's central directory has been written
        // out.
        File.Move(tempPath, zipPath, overwrite: true);
        return manifest;
    }

    public static BackupManifest ReadManifest(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        return ReadManifest(zip);
    }

    private static BackupManifest ReadManifest(ZipArchive zip)
    {
        var entry = zip.GetEntry(ManifestFile)
            ?? throw new MaintenanceException("Not a СкладСкан backup: manifest.json is missing.", 2);
        using var stream = entry.Open();
        var manifest = JsonSerializer.Deserialize<BackupManifest>(stream, Json)
            ?? throw new MaintenanceException("The backup manifest is empty.", 2);
        // Only this exact format string, the one Write emits, is accepted.
        if (manifest.Format != "zennozo-backup/1")
        {
            throw new MaintenanceException($"Unknown backup format '{manifest.Format}'.", 2);
        }

        return manifest;
    }

    /// <summary>
    /// Restores the zip into <paramref name="dataDirectory"/>. Nothing destructive happens before the
    /// archive, the manifest and the database have all verified, and then only after an Agent lock is
    /// held. The pre-restore files move to backups\restore-*\previous\.
    /// </summary>
    public static RestoreResult Restore(string zipPath, string dataDirectory, TextWriter output, DateTimeOffset now)
    {
        if (!File.Exists(zipPath))
        {
            throw new MaintenanceException($"Backup not found: {zipPath}", 2);
        }

        // TryAcquire yields null when the lock is not obtained. The lock is released only when
        // Restore returns or throws.
        using var dataLock = DataDirectoryLock.TryAcquire(dataDirectory)
            ?? throw new MaintenanceException($"An Agent is running on {dataDirectory}. Stop it first (service: «Остановить службу» / sc stop ZennoZoAgent; tray: Выход).", 3);

        // Local time to the second, so two restores started in the same second share one work
        // folder.
        var stamp = now.ToLocalTime().ToString("yyyyMMdd-HHmmss");
        var workDirectory = Path.Combine(dataDirectory, "backups", "restore-" + stamp);
        var previousDirectory = Path.Combine(workDirectory, "previous");
        var incomingDirectory = Path.Combine(workDirectory, "incoming");
        Directory.CreateDirectory(incomingDirectory);

        long schemaVersion;
        string? configHold = null;
        bool hadCertificate;
        bool hadIdentity;
        ZipArchive zip;
        try
        {
            // Only InvalidDataException is turned into a backup error; other I/O failures
            // propagate as they are.
            zip = ZipFile.OpenRead(zipPath);
        }
        catch (InvalidDataException)
        {
            throw new MaintenanceException($"The backup is damaged or not a backup (not a zip archive): {zipPath}", 2);
        }

        using (zip)
        {
            var manifest = ReadManifest(zip);
            output.WriteLine($"Backup of {manifest.Machine}, {manifest.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}, Agent {manifest.AgentVersion}, schema v{manifest.SchemaVersion}.");
            // The manifest's claimed schema is checked before anything is extracted.
            if (manifest.SchemaVersion > SqliteDatabase.LatestSchemaVersion)
            {
                throw new MaintenanceException(
                    $"The backup has database schema v{manifest.SchemaVersion}; this Agent supports up to v{SqliteDatabase.LatestSchemaVersion}. "
                    + "Install the Agent version that made the backup (or newer), then restore.", 4);
            }

            if (manifest.Files.All(f => f.Path != DatabaseFile))
            {
                throw new MaintenanceException("The backup has no database.", 2);
            }

            // Only files listed in the manifest are extracted; any other zip entries are ignored.
            foreach (var file in manifest.Files)
            {
                // Rejects rooted paths and any name containing "..", so extraction stays inside
                // the incoming folder.
                if (file.Path.Contains("..") || Path.IsPathRooted(file.Path))
                {
                    throw new MaintenanceException($"Unsafe path in the backup: {file.Path}", 2);
                }

                var entry = zip.GetEntry(file.Path)
                    ?? throw new MaintenanceException($"The backup is incomplete: {file.Path} is missing.", 2);
                var target = Path.Combine(incomingDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
                // A mismatch stops the restore while live data is still untouched; the extracted
                // files stay in the incoming folder.
                if (!string.Equals(Sha256(target), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new MaintenanceException($"The backup is damaged: SHA-256 of {file.Path} does not match the manifest.", 5);
                }
            }

            var databasePath = Path.Combine(incomingDirectory, DatabaseFile);
            // The database's own version is checked as well as the manifest's, and it is this
            // value that is reported and returned.
            schemaVersion = ReadSchemaVersion(databasePath);
            if (schemaVersion > SqliteDatabase.LatestSchemaVersion)
            {
                throw new MaintenanceException($"The backup database has schema v{schemaVersion}; this Agent supports up to v{SqliteDatabase.LatestSchemaVersion}.", 4);
            }

            var integrity = IntegrityCheck(databasePath);
            if (integrity != "ok")
            {
                throw new MaintenanceException($"The backup database fails the integrity check: {integrity}", 5);
            }

            hadCertificate = File.Exists(Path.Combine(incomingDirectory, CertificateFile));
            hadIdentity = File.Exists(Path.Combine(incomingDirectory, InstallationFile));
        }

        // From here on live data changes. A snapshot rather than a file copy captures a WAL-mode
        // live database, including its -wal content, as one file.
        Directory.CreateDirectory(previousDirectory);
        var liveDatabase = Path.Combine(dataDirectory, DatabaseFile);
        if (File.Exists(liveDatabase))
        {
            Snapshot(liveDatabase, Path.Combine(previousDirectory, DatabaseFile));
        }

        foreach (var identityFile in IdentityFiles)
        {
            var live = Path.Combine(dataDirectory, identityFile);
            if (File.Exists(live))
            {
                File.Copy(live, Path.Combine(previousDirectory, identityFile), overwrite: true);
            }
        }

        // Drops pooled connections held elsewhere in the process so no handle keeps the live
        // database files open.
        SqliteConnection.ClearAllPools();
        output.WriteLine($"Current data kept in {previousDirectory}");

        // The -wal and -shm files go too, since a leftover WAL from the old database would
        // otherwise be applied to the restored one when it is opened.
        foreach (var leftover in new[] { DatabaseFile + "-wal", DatabaseFile + "-shm", DatabaseFile })
        {
            var path = Path.Combine(dataDirectory, leftover);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        // No overwrite is needed because the live database was just deleted.
        File.Copy(Path.Combine(incomingDirectory, DatabaseFile), liveDatabase);
        // An identity file missing from the backup leaves the current one in place. The live one
        // is still copied into previous.
        foreach (var identityFile in IdentityFiles)
        {
            var restored = Path.Combine(incomingDirectory, identityFile);
            if (File.Exists(restored))
            {
                File.Copy(restored, Path.Combine(dataDirectory, identityFile), overwrite: true);
            }
        }

        var incomingConfig = Path.Combine(incomingDirectory, "config");
        if (Directory.Exists(incomingConfig))
        {
            // Settings from another machine or another era must not be applied silently; the operator decides.
            configHold = Path.Combine(workDirectory, "config-from-backup");
            Directory.Move(incomingConfig, configHold);
        }

        // Removed only after a successful restore; earlier failures leave the extracted files for
        // inspection.
        Directory.Delete(incomingDirectory, recursive: true);

        output.WriteLine($"Restored database (schema v{schemaVersion}){(hadCertificate ? ", TLS certificate" : "")}{(hadIdentity ? ", installation id" : "")}{(hadCertificate && hadIdentity ? " — paired phones see the same Agent" : "")}.");
        if (!hadIdentity)
        {
            // The previous installation's identity file, if any, stays in place.
            output.WriteLine("Note: this backup has no agent-id.json (made before installation ids existed); the current one, if any, is kept.");
        }

        // An older schema is installed as it is; this method does no migration.
        if (schemaVersion < SqliteDatabase.LatestSchemaVersion)
        {
            output.WriteLine($"The Agent upgrades it to schema v{SqliteDatabase.LatestSchemaVersion} on its next start.");
        }

        if (configHold is not null)
        {
            output.WriteLine($"Configuration from the backup (not applied): {configHold}");
        }

        return new RestoreResult(previousDirectory, schemaVersion, configHold, hadCertificate, hadIdentity);
    }
}
