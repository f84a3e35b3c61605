namespace ZennoZo.Domain.Audit;

/// <summary>
/// One entry of the security audit log: when, who, which action (see <see cref="AuditActions"/>),
/// the device concerned if any, and free-form details.
/// </summary>
public sealed record AuditEvent(DateTimeOffset At, string Actor, string Action, Guid? DeviceId, string? Details);
