namespace ZennoZo.Domain.Locations;

/// <summary>
/// Read-only view over the whole location tree. Built in memory from a flat list,
/// so all walking is pure and synchronous — no database hit per scan.
/// </summary>
public sealed class LocationTree
{
    private readonly Dictionary<Guid, Location> _byId;

    /// <summary>
    /// Duplicate ids make ToDictionary throw, so the input list must hold each location once.
    /// </summary>
    public LocationTree(IEnumerable<Location> locations) =>
        _byId = locations.ToDictionary(l => l.Id);

    public IReadOnlyCollection<Location> All => _byId.Values;

    public Location? Find(Guid id) => _byId.GetValueOrDefault(id);

    /// <summary>
    /// Linear scan returning the first match; if two codes match case-insensitively, which one wins
    /// depends on dictionary order.
    /// </summary>
    public Location? FindByCode(string scanned) => _byId.Values.FirstOrDefault(l => l.Matches(scanned));

    /// <summary>Root → ... → <paramref name="id"/>.</summary>
    public IReadOnlyList<Location> Chain(Guid id)
    {
        var chain = new List<Location>();
        var seen = new HashSet<Guid>();
        var current = Find(id);
        // The seen set stops on a parent cycle; a missing parent ends the chain, so the result may
        // start below the real root.
        while (current is not null && seen.Add(current.Id))
        {
            chain.Add(current);
            current = current.ParentId is { } parent ? Find(parent) : null;
        }
        chain.Reverse();
        return chain;
    }

    /// <summary>«A-03 / Полка Б» — alone is not addressable, with its ancestors is.</summary>
    public string Path(Guid id, LocationKind from = LocationKind.Warehouse) => LocationPath.Display(Chain(id), from);

    /// <summary>True when <paramref name="id"/> is <paramref name="ancestorId"/> or sits somewhere under it.</summary>
    public bool IsWithin(Guid id, Guid ancestorId) => Chain(id).Any(l => l.Id == ancestorId);

    /// <summary>Все ячейки поддерева с корнем <paramref name="rootId"/> — сама корневая и всё под ней.</summary>
    public IReadOnlyList<Location> Subtree(Guid rootId) =>
        _byId.Values.Where(l => IsWithin(l.Id, rootId)).ToList();

    /// <summary>
    /// Ячейка годна к приёму товара, только если она активна сама и все её предки активны:
    /// вывод «Зоны 1» из работы по факту выводит и всё, что в ней.
    /// </summary>
    public bool IsEffectivelyActive(Guid id)
    {
        var chain = Chain(id);
        // An unknown id gives an empty chain and is reported as inactive.
        return chain.Count > 0 && chain.All(l => l.IsActive);
    }

    /// <summary>
    /// Назначение ячейки — её собственное или ближайшего предка, у которого оно задано;
    /// если нигде не задано — хранение.
    /// </summary>
    public LocationPurpose PurposeOf(Guid id)
    {
        var chain = Chain(id);
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            // Storage doubles as "not set", so a child explicitly marked Storage still inherits a
            // nearer ancestor's other purpose.
            if (chain[i].Purpose is not LocationPurpose.Storage)
                return chain[i].Purpose;
        }
        return LocationPurpose.Storage;
    }

    /// <summary>Есть ли у ячейки вложенные ячейки.</summary>
    public bool HasChildren(Guid id) => _byId.Values.Any(l => l.ParentId == id);

    /// <summary>Ближайший к ячейке склад в её цепочке, если он есть.</summary>
    public Guid? WarehouseOf(Guid id) =>
        Chain(id).LastOrDefault(l => l.Kind == LocationKind.Warehouse)?.Id;
}
