namespace ZennoZo.Application.Signing;

/// <summary>
/// Локальное сопоставление «сертификат ↔ пользователь Windows»: отпечаток сертификата,
/// SID и имя пользователя, источник сопоставления и время, когда оно получено и подтверждено.
/// </summary>
public sealed record CertificateOwner(
    string Thumbprint,
    string UserSid,
    string UserName,
    string Source,
    DateTimeOffset LearnedAt,
    DateTimeOffset? ConfirmedAt = null,
    string? ConfirmedBy = null)
{
    /// <summary>Сопоставление подтверждено вручную.</summary>
    public bool IsConfirmed => Source == CertificateOwnerSource.Confirmed;
}
