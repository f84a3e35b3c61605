/*
 * Models a paired device whose identity fields are fixed at construction, leaving only last-seen
 * data and revocation changeable afterwards. The constructor rejects a blank name, platform or
 * token hash and trims name and platform. Revocation is one-way: nothing shown clears RevokedAt,
 * so once IsActive turns false it stays false.
 */
namespace ZennoZo.Domain.Devices;

/// <summary>
/// A paired client device. It authenticates with a bearer token;
/// only a hash of the token is stored.
/// </summary>
public sealed class Device
{
    public Device(
        Guid id,
        string name,
        string platform,
        string? appVersion,
        string tokenHash,
        DateTimeOffset createdAt,
        DateTimeOffset? lastSeenAt = null,
        string? lastSeenIp = null,
        DateTimeOffset? revokedAt = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Device name is required.", nameof(name));
        if (string.IsNullOrWhiteSpace(platform))
            throw new ArgumentException("Device platform is required.", nameof(platform));
        if (string.IsNullOrWhiteSpace(tokenHash))
            throw new ArgumentException("Token hash is required.", nameof(tokenHash));

        Id = id;
        Name = name.Trim();
        Platform = platform.Trim();
        AppVersion = appVersion;
        TokenHash = tokenHash;
        CreatedAt = createdAt;
        LastSeenAt = lastSeenAt;
        LastSeenIp = lastSeenIp;
        RevokedAt = revokedAt;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Platform { get; }
    public string? AppVersion { get; }
    public string TokenHash { get; }
    public DateTimeOffset CreatedAt { get; }
    public DateTimeOffset? LastSeenAt { get; private set; }
    public string? LastSeenIp { get; private set; }
    public DateTimeOffset? RevokedAt { get; private set; }

    public bool IsActive => RevokedAt is null;

    /// <summary>
    /// When the device is already revoked, returns false and keeps the first timestamp, so a
    /// repeated call cannot move RevokedAt. True means this call did the revoking.
    /// </summary>
    public bool Revoke(DateTimeOffset at)
    {
        if (RevokedAt is not null) return false;
        RevokedAt = at;
        return true;
    }

    /// <summary>
    /// Overwrites both fields on every call, with no check of RevokedAt or of time order, so an
    /// older timestamp can replace a newer one.
    /// </summary>
    public void MarkSeen(DateTimeOffset at, string? ip)
    {
        LastSeenAt = at;
        LastSeenIp = ip;
    }
}
