using System.Globalization;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Сравнение зафиксированных сведений рейса с текущими по тем строкам, которые уходят в Меркурий:
/// машина, получатели, товары, количества, партии со сроками годности и коды маркировки.
/// </summary>
public static class MercuryShipmentFacts
{
    /// <summary>
    /// Чем изменилось то, что уходит в Меркурий по НАШИМ строкам, с момента прошлого фиксированного
    /// состава: пустой список — не изменилось; несколько строк — по одной на каждое расхождение.
    /// <paramref name="mercuryLines"/> — пары (точка, строка), которые уходят в Меркурий.
    /// </summary>
    public static IReadOnlyList<string> Differences(
        RouteInfo frozenRoute, IReadOnlyList<StopFacts> frozen, RouteInfo route, IReadOnlyList<StopFacts> now,
        IReadOnlyCollection<(int Sequence, int LineNo)> mercuryLines)
    {
        var diffs = new List<string>();
        // With no lines going to Mercury nothing is compared, not even the vehicle.
        if (mercuryLines.Count == 0)
            return diffs; // отправка в Меркурий ещё не начиналась (либо только не связанные с ним строки)

        // Plates compare after trimming and ignoring case, so "а123вс " and "А123ВС" count as the
        // same vehicle.
        if (!Same(frozenRoute.Vehicle.Plate, route.Vehicle.Plate) || !Same(frozenRoute.Vehicle.TrailerPlate, route.Vehicle.TrailerPlate))
            diffs.Add($"машина: было {Plates(frozenRoute.Vehicle)}, сейчас {Plates(route.Vehicle)}");

        // Only stops and lines named in mercuryLines are checked; changes on other lines never
        // show up here.
        foreach (var group in mercuryLines.GroupBy(x => x.Sequence).OrderBy(g => g.Key))
        {
            var was = frozen.FirstOrDefault(s => s.Sequence == group.Key);
            var current = now.FirstOrDefault(s => s.Sequence == group.Key);
            // A stop missing on either side gives a single message and skips its recipient and
            // line checks.
            if (was is null || current is null)
            {
                diffs.Add(current is null
                    ? $"точка {group.Key} больше не едет этим рейсом"
                    : $"точка {group.Key} не была зафиксирована");
                continue;
            }
            // The recipient counts as changed if its name, INN or either Mercury GUID differs.
            if (!SameParty(was.Destination, current.Destination))
                diffs.Add($"точка {group.Key}: изменился получатель («{was.Destination.Name}» → «{current.Destination.Name}»)");
            foreach (var (_, lineNo) in group.OrderBy(x => x.LineNo))
            {
                var wasLine = was.Lines.FirstOrDefault(l => l.LineNo == lineNo);
                var nowLine = current.Lines.FirstOrDefault(l => l.LineNo == lineNo);
                var where = $"точка {group.Key}, строка {lineNo}";
                // A line missing on either side is one message; its field checks are skipped.
                if (wasLine is null || nowLine is null)
                {
                    diffs.Add($"{where}: строки {(nowLine is null ? "больше нет в рейсе" : "не было в зафиксированных сведениях")}");
                    continue;
                }
                if (wasLine.ProductId != nowLine.ProductId)
                    diffs.Add($"{where}: другой товар («{wasLine.ProductName}» → «{nowLine.ProductName}»)");
                if (wasLine.ShippedQuantity != nowLine.ShippedQuantity)
                    diffs.Add($"{where} «{nowLine.ProductName}»: количество {N(wasLine.ShippedQuantity)} → {N(nowLine.ShippedQuantity)} {nowLine.Unit}");
                // Lots compare as sorted lot|expiry|quantity strings, so reordering is ignored but
                // moving quantity between lots with the same total is caught.
                if (!Lots(wasLine).SequenceEqual(Lots(nowLine)))
                    diffs.Add($"{where} «{nowLine.ProductName}»: изменились партии / сроки годности");
                // Marking codes compare as sorted multisets with exact case; a duplicated code
                // counts as a change.
                if (!wasLine.Codes.Order(StringComparer.Ordinal).SequenceEqual(nowLine.Codes.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                    diffs.Add($"{where} «{nowLine.ProductName}»: изменились коды маркировки");
            }
        }
        // Messages come out vehicle first, then by stop sequence and line number, so repeated
        // calls give stable text.
        return diffs;
    }

    /// <summary>До отбивки рейса — против сведений, зафиксированных при разборе машины.</summary>
    public static IReadOnlyList<string> Differences(
        PreDispatchFacts frozen, PreDispatchFacts now,
        IReadOnlyCollection<(int Sequence, int LineNo)> mercuryLines)
        => Differences(frozen.Route, frozen.Stops, now.Route, now.Stops, mercuryLines);

    /// <summary>После отбивки рейса — зафиксированные сведения против отгруженных.</summary>
    public static IReadOnlyList<string> Differences(
        PreDispatchFacts frozen, ShipmentFacts dispatched,
        IReadOnlyCollection<(int Sequence, int LineNo)> mercuryLines)
        => Differences(frozen.Route, frozen.Stops, dispatched.Route, dispatched.Stops, mercuryLines);

    /// <summary>Партии строки как (партия, срок, количество) — чтобы сравнивалась не только сумма.</summary>
    private static IEnumerable<string> Lots(ShippedLine l) =>
        l.Lots.Select(x => $"{x.Lot}|{x.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}|{N(x.Quantity)}").Order(StringComparer.Ordinal);

    /// <summary>
    /// Null and blank identifiers are treated as equal, so a party without an INN matches another
    /// without one.
    /// </summary>
    private static bool SameParty(Party a, Party b) =>
        Same(a.Name, b.Name) && Same(a.Ids.Inn, b.Ids.Inn) && Same(a.Ids.MercuryBusinessEntityGuid, b.Ids.MercuryBusinessEntityGuid)
        && Same(a.Ids.MercuryEnterpriseGuid, b.Ids.MercuryEnterpriseGuid);

    private static bool Same(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    private static string Plates(Vehicle v) => string.IsNullOrEmpty(v.TrailerPlate) ? v.Plate : $"{v.Plate} + {v.TrailerPlate}";
    /// <summary>
    /// Up to three decimals with the Russian separator; 12.5 is shown as "12,5", 3.0 as "3".
    /// </summary>
    private static string N(decimal d) => d.ToString("0.###", CultureInfo.GetCultureInfo("ru-RU"));
}
