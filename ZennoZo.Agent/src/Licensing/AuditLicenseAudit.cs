/*
 * Adapts the license audit interface to the shared audit log: each license event becomes an
 * AuditEvent stamped with the clock's UTC time, with its details serialized to JSON.
 */
using System.Text.Json;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Audit;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Licensing;

/// <summary>Журнал лицензии поверх общего журнала аудита (события <c>license.*</c>).</summary>
public sealed class AuditLicenseAudit(IAuditLog audit, IClock clock) : ILicenseAudit
{
    /// <summary>
    /// The details object is serialized as its runtime type with default options, and the result is
    /// stored as the event's payload text.
    /// </summary>
    public Task WriteAsync(string actor, string action, object details, CancellationToken ct = default) =>
        audit.WriteAsync(new AuditEvent(clock.UtcNow, actor, action, null, JsonSerializer.Serialize(details)), ct);
}
