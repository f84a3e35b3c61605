using ZennoZo.Domain.Audit;

namespace ZennoZo.Application.Abstractions;

/// <summary>
/// Журнал управленческих действий.
/// </summary>
public interface IAuditLog
{
    /// <summary>
    /// Writes one audit event; RecentAsync returns at most the given limit of events.
    /// </summary>
    Task WriteAsync(AuditEvent auditEvent, CancellationToken ct = default);

    /// <summary>Последние события.</summary>
    Task<IReadOnlyList<AuditEvent>> RecentAsync(int limit, CancellationToken ct = default);
}
