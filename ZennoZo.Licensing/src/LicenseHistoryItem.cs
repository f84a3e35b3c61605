namespace ZennoZo.Licensing;

/// <summary>
/// One license history line as it reads back: the installation's sequence number, the license's
/// identity and install details, the parsed <see cref="LicenseDocument"/>, any problem found
/// with it, and whether it was released or is the one in effect.
/// </summary>
public sealed record LicenseHistoryItem(
    long            Seq,
    string          LicenseId,
    DateTimeOffset  InstalledAt,
    string          InstalledBy,
    string          DocumentSha256,
    string          KeyId,
    LicenseDocument? Document,
    string?         Problem,
    bool            Released,
    bool            InEffect);
