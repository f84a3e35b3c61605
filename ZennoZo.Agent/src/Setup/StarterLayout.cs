/*
 * Builds a starter warehouse layout in one transaction: it finds or creates a warehouse, then adds
 * receiving, storage, shipping and quarantine zones and numbered bins under it. Existing locations
 * are loaded once into an in-memory list. Every later existence check reads that list, and every
 * new location is appended to it, so codes created earlier in the same call already count as
 * taken. Only newly built locations are passed to UpsertAsync. Codes that already exist are
 * recorded as skipped.
 */
using System.Linq;
using ZennoZo.Application.Abstractions;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Locations;
using ZennoZo.Licensing;

namespace ZennoZo.Agent.Setup;

/// <summary>
/// Быстрая разметка склада для первого запуска: создать склад и
/// типовые подзоны — приёмка, хранение с ячейками, карантин, отгрузка — одним
/// вызовом. Идемпотентно: уже существующие зоны и ячейки пропускаются. Кодов
/// по умолчанию типовой соглашён с мастером 1С (<c>WH-RCV</c>, <c>WH-A</c>,
/// <c>WH-A-01</c>…), так что разметка совпадает с уже напечатанными ярлыками.
/// </summary>
public static class StarterLayout
{
    /// <param name="WarehouseId">Склад, под которым сделана разметка.</param>
    /// <param name="Created">Имена созданных локаций.</param>
    /// <param name="Skipped">Коды, уже существовавшие — их не тронули.</param>
    public sealed record Result(Guid WarehouseId, IReadOnlyList<string> Created, IReadOnlyList<string> Skipped);

    public static Task<Result> CreateAsync(
        StarterLayoutRequest r,
        ILocationRepository locations,
        IUnitOfWork uow,
        CancellationToken ct,
        IEntitlements? entitlements = null)
        => uow.InTransactionAsync(async () =>
        {
            // A missing bin count defaults to 10 and is clamped to 0..500, so -3 becomes 0 and the
            // storage zone is not built at all.
            var bins = Math.Clamp(r.Bins ?? 10, 0, 500);
            // The prefix is trimmed before the whitespace check, so that check rejects only inner
            // spaces; " b1 " becomes "B1", while "A B" throws.
            var prefix = string.IsNullOrWhiteSpace(r.BinPrefix) ? "A" : r.BinPrefix.Trim().ToUpperInvariant();
            if (prefix.Length > 12 || prefix.Any(char.IsWhiteSpace))
                throw new DomainException("setup.invalid_prefix", "Префикс ячеек: до 12 знаков без пробелов.");

            var all = (await locations.ListAsync(ct)).ToList();
            var created = new List<string>();
            var skipped = new List<string>();

            // 1. Склад.
            var key = string.IsNullOrWhiteSpace(r.WarehouseSourceId) ? null : r.WarehouseSourceId.Trim();
            Location? warehouse;
            // The warehouse is chosen in order: an explicit id, which must name a warehouse or the
            // call throws; then OneCId compared case-insensitively; then the first warehouse by
            // name.
            if (r.WarehouseId is { } id)
            {
                warehouse = all.FirstOrDefault(l => l.Id == id && l.Kind == LocationKind.Warehouse)
                    ?? throw new DomainException("location.not_found", "Склад не найден.");
            }
            else if (key is not null)
            {
                warehouse = all.FirstOrDefault(l => l.Kind == LocationKind.Warehouse && string.Equals(l.OneCId, key, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // With neither an id nor a key, an existing warehouse is reused, so repeating the
                // call does not add another one.
                warehouse = all.Where(l => l.Kind == LocationKind.Warehouse).OrderBy(l => l.Name).FirstOrDefault();
            }

            // The entitlement check runs before the warehouse is written and is skipped when
            // entitlements is null. It receives the new key and the keys of existing root
            // warehouses.
            if (warehouse is null)
            {
                // Новый склад расходует лицензионный лимит.
                entitlements?.EnsureWarehouse(key ?? $"name:{r.WarehouseName}",
                    all.Where(l => l.Kind == LocationKind.Warehouse && l.ParentId is null)
                       .Select(l => l.OneCId ?? $"id:{l.Id}")
                       .ToList());
                var name = string.IsNullOrWhiteSpace(r.WarehouseName) ? "Основной склад" : r.WarehouseName.Trim();
                // The code is built from the name and given a numeric suffix when taken: "Основной
                // склад" gives "ОСНОВНОЙСКЛАД", then "ОСНОВНОЙСКЛАД2" if that code exists.
                var code = UniqueCode(CodeFrom(name), c => all.Any(l => l.Matches(c)));
                warehouse = Location.Root(Guid.NewGuid(), LocationKind.Warehouse, code, name, key);
                await locations.UpsertAsync(warehouse, ct);
                all.Add(warehouse);
                created.Add(code);
            }
            var wh = warehouse.Code;

            // 2. Зоны и ячейки — под этим складом.
            var subtree = new LocationTree(all).Subtree(warehouse.Id);

            // A code match anywhere in the list counts, not just under this warehouse; the match
            // is returned as is, whatever its parent or kind.
            async Task<Location?> Ensure(Location parent, LocationKind kind, string code, string name, LocationPurpose purpose)
            {
                var have = all.FirstOrDefault(a => a.Matches(code));
                if (have is not null) { skipped.Add(code); return have; }
                var loc = parent.AddChild(Guid.NewGuid(), kind, code, name, purpose);
                await locations.UpsertAsync(loc, ct);
                all.Add(loc);
                created.Add(code);
                return loc;
            }

            // 3. Типовые зоны по функции (функцию уже занятую — не дублируем).
            if (r.Receiving != false && !subtree.Any(l => l.Purpose == LocationPurpose.Receiving && l.IsActive))
                await Ensure(warehouse, LocationKind.Zone, $"{wh}-RCV", "Зона приёмки", LocationPurpose.Receiving);

            if (bins > 0)
            {
                var storage = await Ensure(warehouse, LocationKind.Zone, $"{wh}-{prefix}", $"Зона хранения {prefix}", LocationPurpose.Storage);
                // Bins are added only under an active zone that sits directly beneath this
                // warehouse. Bin 7 with prefix A gets "-A-07"; from 100 upward the number has
                // three digits.
                if (storage is { Kind: LocationKind.Zone, IsActive: true, ParentId: { } p } && p == warehouse.Id)
                    for (var i = 1; i <= bins; i++)
                        await Ensure(storage, LocationKind.Bin, $"{wh}-{prefix}-{i:00}", $"Ячейка {prefix}-{i:00}", LocationPurpose.Storage);
            }

            // The subtree was taken before any zone was created, so the purpose checks see only
            // locations that existed at the start.
            if (r.Shipping != false && !subtree.Any(l => l.Purpose == LocationPurpose.Shipping && l.IsActive))
                await Ensure(warehouse, LocationKind.Zone, $"{wh}-SHP", "Зона отгрузки", LocationPurpose.Shipping);

            if (r.Quarantine != false && !subtree.Any(l => l.Purpose == LocationPurpose.Quarantine && l.IsActive))
                await Ensure(warehouse, LocationKind.Zone, $"{wh}-QRT", "Карантин", LocationPurpose.Quarantine);

            return new Result(warehouse.Id, created, skipped);
        }, ct);

    /// <summary>Код для имени: буквы/цифры (латиницу, кириллицу), до 16 знаков, верхний регистр.</summary>
    private static string CodeFrom(string name)
    {
        // At most 16 letters or digits are kept; a name made only of punctuation yields "WH".
        var letters = new string(name.Where(char.IsLetterOrDigit).Take(16).ToArray()).ToUpperInvariant();
        return letters.Length == 0 ? "WH" : letters;
    }

    /// <summary>
    /// The loop has no upper bound and returns the first free code among code, code2, code3 and so
    /// on.
    /// </summary>
    private static string UniqueCode(string code, Func<string, bool> taken)
    {
        if (!taken(code)) return code;
        for (var i = 2; ; i++)
        {
            var candidate = $"{code}{i}";
            if (!taken(candidate)) return candidate;
        }
    }
}
