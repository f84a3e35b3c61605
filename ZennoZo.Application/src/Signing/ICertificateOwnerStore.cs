using ZennoZo.Application.Regulation;

namespace ZennoZo.Application.Signing;

/// <summary>
/// Источник сопоставления отпечаток → реквизиты владельца.
/// </summary>
public static class CertificateOwnerSource
{
    /// <summary>Заведено автоматически.</summary>
    public const string Learned = "learned";

    /// <summary>Подтверждено оператором.</summary>
    public const string Confirmed = "confirmed";
}

/// <summary>
/// Журнал «отпечаток сертификата → организация-владелец».
/// </summary>
public interface ICertificateOwnerStore
{
    /// <summary>
    /// Returns null when the thumbprint is not in the journal.
    /// </summary>
    Task<CertificateOwner?> FindAsync(
        string thumbprint, CancellationToken ct = default);

    Task<IReadOnlyList<CertificateOwner>> ListAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Entries are keyed by thumbprint; the source tells whether an entry was learned or confirmed.
    /// </summary>
    Task SaveAsync(
        CertificateOwner owner, CancellationToken ct = default);

    /// <summary>
    /// False means there was no entry for this thumbprint.
    /// </summary>
    Task<bool> RemoveAsync(
        string thumbprint, CancellationToken ct = default);
}
