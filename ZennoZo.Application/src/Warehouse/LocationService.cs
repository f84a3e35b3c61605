/*
 * Manages the location hierarchy by loading every location into a LocationTree, creating new
 * locations under a parent or at the root, and switching locations on or off. Creation and
 * activation each run inside one unit-of-work transaction. Root warehouses are checked against
 * entitlements only when an entitlements object was supplied.
 */
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;
using ZennoZo.Licensing;

namespace ZennoZo.Application.Warehouse;

public sealed class LocationService
{
    private readonly ILocationRepository _locations;
    private readonly IUnitOfWork _uow;
    private readonly IEntitlements? _entitlements;

    public LocationService(ILocationRepository locations, IUnitOfWork uow, IEntitlements? entitlements = null)
    {
        _locations = locations;
        _uow = uow;
        _entitlements = entitlements;
    }

    public async Task<LocationTree> TreeAsync(CancellationToken ct = default) =>
        new LocationTree(await _locations.ListAsync(ct));

    public Task<Location> CreateAsync(Guid? parentId, LocationKind kind, string code, string name,
        LocationPurpose purpose, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            var tree = await TreeAsync(ct);
            // Code uniqueness is checked across the whole tree, not just among siblings, so a code
            // used under one warehouse blocks that code everywhere.
            if (tree.FindByCode(code) is not null)
                throw new DomainException("location.duplicate_code", $"Location code {code} is already used.");

            Location created;
            if (parentId is { } pid)
            {
                var parent = tree.Find(pid) ?? throw new DomainException("location.not_found", "Parent location not found.");
                created = parent.AddChild(Guid.NewGuid(), kind, code, name, purpose);
            }
            else
            {
                // Only root-level warehouses are counted. The new one is identified as "code:"
                // plus its code, and existing ones by OneCId, falling back to "id:" plus Id. With
                // no entitlements injected, the check is skipped.
                if (kind == LocationKind.Warehouse && _entitlements is not null)
                    _entitlements.EnsureWarehouse(
                        "code:" + code,
                        tree.All.Where(l => l.Kind == LocationKind.Warehouse && l.ParentId is null)
                            .Select(l => l.OneCId ?? ("id:" + l.Id)).ToList());
                // A root location has a null parent id, so it sits at the top level of the tree.
                created = new Location(Guid.NewGuid(), null, kind, code, name, null, true, purpose);
            }
            await _locations.UpsertAsync(created, ct);
            return created;
        }, ct);

    public Task<Location> SetActiveAsync(Guid id, bool active, CancellationToken ct = default) =>
        _uow.InTransactionAsync(async () =>
        {
            var location = await _locations.FindByIdAsync(id, ct) ?? throw new DomainException("location.not_found", "Location not found.");
            // Either direction is persisted by the same upsert below.
            if (active) location.Activate(); else location.Deactivate();
            await _locations.UpsertAsync(location, ct);
            return location;
        }, ct);
}
