using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Security;
using ZennoZo.Domain.Audit;
using ZennoZo.Domain.Devices;

namespace ZennoZo.Application.Devices;

/// <summary>
/// Проверка, список и отзыв токенов устройств. Время и адрес последнего визита пишутся
/// не чаще раза в <see cref="LastSeenResolution"/>, если адрес не сменился, — иначе каждый запрос
/// (включая поллинг) писал бы в хранилище.
/// </summary>
public sealed class DeviceService
{
    /// <summary>Минимальный интервал между записями последнего визита устройства при неизменном адресе.</summary>
    public static readonly TimeSpan LastSeenResolution = TimeSpan.FromMinutes(1);

    private readonly IDeviceRepository _devices;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;

    public DeviceService(IDeviceRepository devices, IAuditLog audit, IClock clock)
    {
        _devices = devices;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Проверка токена: поиск по его хешу (токен в открытом виде нигде не хранится); возвращает
    /// только действующее устройство.
    /// </summary>
    public async Task<Device?> AuthenticateAsync(string token, string? remoteIp, CancellationToken ct = default)
    {
        // Tokens without the "sks_" prefix are dropped before any hashing or storage lookup. The
        // comparison is ordinal and case-sensitive.
        if (string.IsNullOrWhiteSpace(token) || !token.StartsWith(DeviceTokens.Prefix, StringComparison.Ordinal))
            return null;
        var device = await _devices.FindByTokenHashAsync(DeviceTokens.Hash(token), ct);
        // A revoked or inactive device is treated the same as an unknown token.
        if (device is null || !device.IsActive)
            return null;
        var now = _clock.UtcNow;
        // A write happens on the first visit, after at least a minute has passed, or on any change
        // of address. For example, a visit 59 s after the last one from the same IP writes
        // nothing, while one at 60 s writes.
        if (device.LastSeenAt is null || now - device.LastSeenAt.Value >= LastSeenResolution || device.LastSeenIp != remoteIp)
        {
            // The in-memory device is updated as well, so the caller sees the new values without
            // reloading it.
            device.MarkSeen(now, remoteIp);
            await _devices.UpdateLastSeenAsync(device.Id, now, remoteIp, ct);
        }
        return device;
    }

    public Task<IReadOnlyList<Device>> ListAsync(CancellationToken ct = default)
        => _devices.ListAsync(ct);

    /// <summary>Отзыв устройства; повторный отзыв — не ошибка, но аудит один.</summary>
    public async Task<bool> RevokeAsync(Guid deviceId, string actor, CancellationToken ct = default)
    {
        var device = await _devices.FindByIdAsync(deviceId, ct);
        if (device is null)
            return false;
        // Revoke returns false when the device is already revoked. In that case neither the store
        // nor the audit log is touched, yet the call still reports success.
        if (device.Revoke(_clock.UtcNow))
        {
            // The revocation time comes from the device itself, so the stored value matches the
            // domain object. The audit entry reads the clock again and may differ slightly.
            await _devices.UpdateRevokedAsync(device.Id, device.RevokedAt!.Value, ct);
            await _audit.WriteAsync(new AuditEvent(_clock.UtcNow, actor, "device.revoked", device.Id,
                $"name={device.Name}"), ct);
        }
        // False is returned only for an unknown device id.
        return true;
    }
}
