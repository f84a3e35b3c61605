/*
 * Stores licensing periods per module and the backlog of operations held for lack of a license.
 * Items are held, found, listed or fetched as a set of held ids. They are then decided with a
 * status, time, actor and optional reason.
 */
using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

public interface ILicenseBacklogRepository
{
    Task<IReadOnlyList<LicenseModulePeriod>> ListPeriodsAsync(CancellationToken ct = default);
    Task OpenPeriodAsync(LicenseFeature module, bool licensed, DateTimeOffset from, DateTimeOffset at,
        CancellationToken ct = default);

    Task<bool> HoldAsync(LicenseBacklogItem item, CancellationToken ct = default);
    Task<LicenseBacklogItem?> FindAsync(Guid operationId, CancellationToken ct = default);
    Task<IReadOnlyList<LicenseBacklogItem>> ListAsync(LicenseFeature? module = null, CancellationToken ct = default);
    Task<IReadOnlySet<Guid>> HeldIdsAsync(CancellationToken ct = default);
    Task<bool> DecideAsync(Guid operationId, LicenseBacklogStatus decision, DateTimeOffset at, string by,
        string? reason, CancellationToken ct = default);
}
