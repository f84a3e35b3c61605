using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Http;
using ZennoZo.Domain.Documents;

namespace ZennoZo.Application.Abstractions;

/// <summary>Clock abstraction: tests run on a fake clock, the service on UTC.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// This is the real clock. Tests substitute their own IClock so that time comparisons stay
/// deterministic.
/// </summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public interface ISettingsStore
{
    Task<AppSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(AppSettings settings, CancellationToken ct = default);
}

/// <summary>Credential storage. The production adapter encrypts per-machine (DPAPI); results are never logged.</summary>
public interface ISecretStore
{
    void Store(string name, string value);
    string? Load(string name);
    void Delete(string name);
}

public interface IHttpProxyFactory
{
    /// <summary>
    /// The manual URL is relevant only to the manual proxy mode.
    /// </summary>
    ProxyResolution Create(HttpProxyMode mode, string? manualUrl);
}

public interface IAuditLog
{
    /// <summary>Appends an event; never overwrites previous ones.</summary>
    Task WriteAsync(AuditEvent evt, CancellationToken ct = default);

    /// <summary>Retention: deletes events older than the cutoff; returns the number removed.
    /// <c>Null</c> = the store holds nothing but current events — the compaction pass skipped.</summary>
    Task<long?> PruneBeforeAsync(DateTimeOffset cutoff, CancellationToken ct = default);
}

/// <summary>
/// Устройства мобильного контура: записи о выданных токенах, где в БД лежит только их
/// хеш. Метод <see cref="UpdateLastSeenAsync"/> вызывается не чаще раза в минуту на устройство,
/// чтобы поллинг сканера не писал в хранилище на каждый запрос.
/// </summary>
public interface IDeviceRepository
{
    /// <summary>
    /// Device lookups here return domain entities. Narrow updates below let the hot paths avoid
    /// rewriting the whole record.
    /// </summary>
    Task<ZennoZo.Domain.Devices.Device?> FindByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>Поиск по хешу токена; сам токен не хранится.</summary>
    Task<ZennoZo.Domain.Devices.Device?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default);
    Task<IReadOnlyList<ZennoZo.Domain.Devices.Device>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(ZennoZo.Domain.Devices.Device device, CancellationToken ct = default);
    /// <summary>Только отметка отзыва, без перезаписи всей записи устройства.</summary>
    Task UpdateRevokedAsync(Guid id, DateTimeOffset revokedAt, CancellationToken ct = default);
    /// <summary>Только адрес и время последнего визита — на горячий путь аутентификации.</summary>
    Task UpdateLastSeenAsync(Guid id, DateTimeOffset lastSeenAt, string? lastSeenIp, CancellationToken ct = default);
}

public interface IUnitOfWork
{
    /// <summary>
    /// Commits the pending changes as a single unit. On an optimistic conflict the
    /// ConcurrencyException defined below is the exception type available for reporting it.
    /// </summary>
    Task CommitAsync(CancellationToken ct = default);
    void Rollback();
}

/// <summary>
/// This exception signals a conflicting concurrent update. Callers can reload and retry instead of
/// overwriting.
/// </summary>
public sealed class ConcurrencyException : Exception
{
    public ConcurrencyException(string message) : base(message) { }
}
