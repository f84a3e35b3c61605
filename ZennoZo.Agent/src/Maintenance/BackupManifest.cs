namespace ZennoZo.Agent.Maintenance;

/// <summary>Содержимое manifest.json резервной копии (формат <c>zennozo-backup/1</c>).</summary>
public sealed record BackupManifest(
    string Format,
    string AgentVersion,
    long SchemaVersion,
    DateTimeOffset CreatedAt,
    string Machine,
    string Trigger,
    IReadOnlyList<BackupFileEntry> Files);

/// <summary>Файл в архиве: путь внутри zip, размер и SHA-256 (hex).</summary>
public sealed record BackupFileEntry(string Path, long Size, string Sha256);

/// <summary>Итог восстановления: куда ушли прежние данные и что пришло из архива.</summary>
public sealed record RestoreResult(
    string PreviousDirectory,
    long SchemaVersion,
    string? ConfigHold,
    bool HadCertificate,
    bool HadIdentity);
