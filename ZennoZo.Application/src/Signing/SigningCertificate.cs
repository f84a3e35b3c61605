namespace ZennoZo.Application.Signing;

/// <summary>
/// Сертификат, доступный для подписания: отпечаток, субъект, издатель, срок действия,
/// алгоритм ключа, ИНН/ОГРН и владелец, контейнер и хранилище. <c>SessionUser</c> — пользователь Windows,
/// к которому относятся эти данные.
/// </summary>
public sealed record SigningCertificate(
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string KeyAlgorithm,
    bool HasPrivateKey,
    string? Inn = null,
    string? Ogrn = null,
    string? OwnerName = null,
    string? Container = null,
    string? Store = null,
    string? SessionUser = null)
{
    /// <summary>Срок действия включает границы: сертификат ещё действителен в момент <c>NotAfter</c>.</summary>
    public bool IsValidAt(DateTimeOffset at) => at >= NotBefore && at <= NotAfter;
}
