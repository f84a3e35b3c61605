using System.Text.Json;

namespace ZennoZo.Agent.Maintenance;

/// <summary>
/// Migrates a per-user Agent data directory into another one, mainly into the directory the service uses.
/// </summary>
/// <remarks>
/// <para>The database, the TLS certificate (a new one would unpair every phone), the installation id, the
/// wizard's settings (<c>config/</c>, protected secrets copied as they are) and the licence state are carried over.</para>
/// </remarks>
public static class DataMigration
{
    public const string MarkerFile = "migrated-from.json";

    /// <param name="force">Proceed even if this target has been migrated from another source (overrides the guard).</param>
    public sealed record Request(string From, string To, bool Force = false, bool ApplyAcl = true, string? Account = null);

    /// <summary>
    /// Failures are reported with code 2 for bad arguments, 3 for refusals and 5 for a copy that
    /// did not verify.
    /// </summary>
    public static MigrationOutcome Run(Request request, TextWriter output, DateTimeOffset now)
    {
        var from = Path.GetFullPath(request.From);
        var to = Path.GetFullPath(request.To);
        // Trailing separators are ignored and case is folded, so "C:\Data\" and "c:\data" count as
        // the same directory.
        if (string.Equals(from.TrimEnd('\\', '/'), to.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            throw new MaintenanceException("--from and --to are the same directory.", 2);

        var source = Path.Combine(from, "zennozo.db");
        if (!File.Exists(source))
            throw new MaintenanceException($"No СкладСкан database in {from} (expected zennozo.db).", 2);

        // The marker makes a repeat run a no-op instead of refusing on the database written the first time.
        var markerPath = Path.Combine(to, MarkerFile);
        // The marker is checked before the locks are taken, so a repeat run reports success even
        // while the service is running.
        if (File.Exists(markerPath) && !request.Force)
        {
            var existing = JsonSerializer.Deserialize<MigrationMarker>(File.ReadAllText(markerPath), BackupArchive.Json);
            if (existing is not null && string.Equals(Path.GetFullPath(existing.From), from, StringComparison.OrdinalIgnoreCase))
            {
                output.WriteLine($"Already migrated from {from} on {existing.MigratedAt.ToLocalTime():yyyy-MM-dd HH:mm}. Nothing to do.");
                // Writes still in the WAL change only the -wal file, so it counts too.
                // DefaultIfEmpty yields DateTime.MinValue when neither file exists, so Max does
                // not throw.
                var sourceTime = new[] { source, source + "-wal" }
                    .Where(File.Exists).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max();
                if (sourceTime > existing.MigratedAt.UtcDateTime)
                    output.WriteLine("Note: the source database changed after the migration (a per-user Agent ran again). "
                        + "Those changes are NOT in the service's data. Use --force to migrate again (the current service data "
                        + "is kept aside).");
                return MigrationOutcome.AlreadyMigrated;
            }
            // A marker that deserializes to null also ends up here and is refused.
            throw new MaintenanceException($"{to} was migrated from another directory ({existing?.From}). Refusing; use --force to replace it.", 3);
        }

        // Both locks are held until Run returns, so no Agent can open either directory during the
        // copy.
        using var sourceLock = DataDirectoryLock.TryAcquire(from)
            ?? throw new MaintenanceException($"An Agent is running on {from}. Stop it first (tray: Выход).", 3);
        using var targetLock = DataDirectoryLock.TryAcquire(to)
            ?? throw new MaintenanceException($"An Agent is running on {to}. Stop the service first (sc stop ZennoZoAgent).", 3);

        var targetDb = Path.Combine(to, "zennozo.db");
        var targetCert = Path.Combine(to, "agent-tls.pfx");
        // Identity files alone count as existing data, even with no database present.
        if (File.Exists(targetDb) || BackupArchive.IdentityFiles.Any(f => File.Exists(Path.Combine(to, f))))
        {
            if (!request.Force)
                throw new MaintenanceException($"{to} already has СкладСкан data that did not come from {from}. "
                    + "Refusing to overwrite it; use --force to keep it aside and replace it.", 3);

            // The old service data is worth keeping: it may pair devices that existed before this migration,
            // and its config/ holds the wizard's settings that the copy below overwrites.
            var keep = Path.Combine(to, "backups", $"pre-migrate-{now.ToLocalTime():yyyyMMdd-HHmmss}");
            Directory.CreateDirectory(keep);
            if (File.Exists(targetDb))
                BackupArchive.Snapshot(targetDb, Path.Combine(keep, "zennozo.db"));
            foreach (var file in BackupArchive.IdentityFiles)
            {
                if (File.Exists(Path.Combine(to, file))) File.Copy(Path.Combine(to, file), Path.Combine(keep, file), true);
            }
            CopyDirectory(Path.Combine(to, "config"), Path.Combine(keep, "config"));
            // A connection that touched that data would still hold its file open: free it before replacing.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            output.WriteLine($"Existing service data kept in {keep}");
        }

        // The database is copied to a side file first, so the target database is replaced only
        // after the copy has verified. A failed check deletes the side file and leaves the target
        // database as it was.
        var part = targetDb + ".migrating";
        BackupArchive.Snapshot(source, part);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();  // both connections are released before we touch their files
        var sourceVersion = BackupArchive.ReadSchemaVersion(source);
        var copiedVersion = BackupArchive.ReadSchemaVersion(part);
        var integrity = BackupArchive.IntegrityCheck(part);
        // Both the schema version and the integrity result must match. Anything other than "ok"
        // rejects the copy.
        if (copiedVersion != sourceVersion || integrity != "ok")
        {
            File.Delete(part);
            throw new MaintenanceException(
                $"The copied database did not verify (schema {copiedVersion} vs {sourceVersion}, integrity: {integrity}). Nothing changed.", 5);
        }

        // A leftover -wal or -shm belongs to the replaced database, and SQLite would apply it to
        // the new file. Both are removed before the move.
        foreach (var extra in new[] { "-wal", "-shm" })
        {
            if (File.Exists(targetDb + extra)) File.Delete(targetDb + extra);
        }
        File.Move(part, targetDb, true);

        string? fingerprint = null;
        string? certSha = null;
        // The certificate is the one thing that would silently unpair every phone, so it is verified as strictly as
        // the database: byte-for-byte and by fingerprint.
        var sourceCert = Path.Combine(from, "agent-tls.pfx");
        // The hash of the copy is compared with the source file itself, not with a stored value.
        if (File.Exists(sourceCert))
        {
            File.Copy(sourceCert, targetCert, true);
            certSha = BackupArchive.Sha256(targetCert);
            if (certSha != BackupArchive.Sha256(sourceCert))
                throw new MaintenanceException("The copied TLS certificate does not match the source.", 5);
            // The fingerprint covers only the certificate's raw data, not the pfx bytes. The file
            // is opened without a password, and EphemeralKeySet keeps the private key out of the
            // key store.
            fingerprint = Fingerprint(targetCert);
        }
        else
        {
            output.WriteLine("Warning: no agent-tls.pfx in the source — the service will create a new certificate and every phone must pair again.");
        }

        // The installation id travels with the data, so phones recognise the service as the same server.
        string? installationId = null;
        var sourceId = Path.Combine(from, "agent-id.json");
        var targetId = Path.Combine(to, "agent-id.json");
        if (File.Exists(sourceId))
        {
            File.Copy(sourceId, targetId, true);
            if (BackupArchive.Sha256(targetId) != BackupArchive.Sha256(sourceId))
                throw new MaintenanceException("The copied installation id does not match the source.", 5);
            // A null id still leaves the copied file in place, since it matched the source byte
            // for byte.
            installationId = ReadInstallationId(targetId);
            output.WriteLine("Installation id kept: " + (installationId ?? "(unreadable file copied as is)") + ".");
        }
        else
        {
            if (File.Exists(targetId)) File.Delete(targetId);  // never leave an id with no database to go with it
            output.WriteLine("Warning: no agent-id.json in the source (an Agent older than installation ids) — "
                + "the service creates a new one; phones with unsent actions will ask whether this is the same server.");
        }

        // The wizard's settings (organisation, 1С, Astral) travel as they are; protected secrets are not re-protected.
        if (CopyDirectory(Path.Combine(from, "config"), Path.Combine(to, "config")))
            output.WriteLine("Setup settings (config/) kept.");

        var license = Path.Combine(from, "license-state.dat");
        if (File.Exists(license))
        {
            File.Copy(license, Path.Combine(to, "license-state.dat"), true);
            output.WriteLine("Licence state kept (the licence stays valid for the service on this computer).");
        }

        // The marker is written only after every copy has succeeded. A run that fails earlier is
        // therefore not treated as already migrated the next time.
        var migrated = new MigrationMarker(from, now, sourceVersion, fingerprint, certSha, installationId);
        File.WriteAllText(markerPath, JsonSerializer.Serialize(migrated, BackupArchive.Json));

        // A failed ACL change only warns. By this point the marker is written and the migration
        // counts as done.
        if (request.ApplyAcl && OperatingSystem.IsWindows())
        {
            try
            {
                ApplyAcl(to, DataDirectoryAcl.ResolveAccount(request.Account));
                output.WriteLine($"Access to {to} limited to {request.Account ?? "LocalService"}, SYSTEM and Administrators.");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or IOException or System.Security.Principal.IdentityNotMappedException)
            {
                output.WriteLine($"Warning: could not restrict access to {to} ({ex.Message}). "
                    + "Run the command as Administrator, or let the installer set it.");
            }
        }

        output.WriteLine($"Migrated {from} → {to} (schema v{sourceVersion}).");
        if (fingerprint is not null)
            output.WriteLine($"TLS certificate kept, SHA-256 {fingerprint}: paired phones keep working.");
        output.WriteLine($"The source directory was not changed. Delete it once the service runs fine.");
        return MigrationOutcome.Migrated;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ApplyAcl(string directory, System.Security.Principal.SecurityIdentifier account)
        => DataDirectoryAcl.Apply(directory, account);

    /// <summary>The <c>installationId</c> in an <c>agent-id.json</c>, or null if the file is not one.</summary>
    internal static string? ReadInstallationId(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("installationId", out var id) ? id.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Copies a directory's files, subfolders included; false when there is no such directory.</summary>
    private static bool CopyDirectory(string directory, string target)
    {
        if (!Directory.Exists(directory)) return false;
        foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(directory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, true);
        }
        return true;
    }

    private static string Fingerprint(string pfxPath)
    {
        using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
            File.ReadAllBytes(pfxPath), (string?)null, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificate.RawData));
    }
}

/// <summary>
/// Both values are captured when the instance is constructed, not when they are read.
/// </summary>
public sealed class AgentRuntime
{
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public int ProcessId { get; } = Environment.ProcessId;
}
