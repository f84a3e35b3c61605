/*
 * Storage port for devices: add a device, find one by id or by token hash, list all, and update
 * the last-seen and revocation timestamps.
 */
using ZennoZo.Domain.Devices;

namespace ZennoZo.Application.Abstractions;

public interface IDeviceRepository
{
    Task AddAsync(Device device, CancellationToken ct = default);
    Task<Device?> FindByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>Поиск по хэшу токена.</summary>
    Task<Device?> FindByTokenHashAsync(string tokenHash, CancellationToken ct = default);

    Task<IReadOnlyList<Device>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Records when a device was last seen and from which address, which may be null.
    /// </summary>
    Task UpdateLastSeenAsync(Guid id, DateTimeOffset at, string? ip, CancellationToken ct = default);
    Task UpdateRevokedAsync(Guid id, DateTimeOffset at, CancellationToken ct = default);
}
