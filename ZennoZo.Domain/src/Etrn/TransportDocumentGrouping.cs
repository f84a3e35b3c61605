/*
 * Splits a shipment into transport waybill groups. Lines with zero shipped quantity are dropped,
 * and each stop's remaining lines are grouped by consignor. Those parts may then be merged across
 * stops that share consignee, normalized address and consignor. Each resulting group gets a key, a
 * document number and a rule label. Find and ForStop recompute the whole plan on every call, so
 * the same facts and policy always yield the same keys. All party comparisons go through the
 * string from PartyIdentity.
 */
using System.Security.Cryptography;
using System.Text;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Domain.Etrn;

/// <summary>Правило: «разные грузополучатели — разные ТТН, разные грузоотправители — разные ТТН».</summary>
public static class TransportDocumentGrouping
{
    /// <summary>Одна накладная — одна остановка (грузополучатель) и отгруженные на нее строки.</summary>
    public const string RuleOnePerStop = "R3: одна накладная на остановку (грузополучателя)";

    /// <summary>Остановки одного грузополучателя по одному адресу с одним грузоотправителем идут одной накладной, если политика разрешает склейку.</summary>
    public const string RuleMergedStops = "R4: остановки одного грузополучателя по одному адресу — одна накладная";
    /// <summary>
    /// Rule label used when the group's consignor is not the shipment's own, or when any of its
    /// stops was split between consignors.
    /// </summary>
    public const string RuleSplitByConsignor = "R2: разные грузоотправители — отдельная накладная на каждого";
    public static IReadOnlyList<TransportDocumentGroup> Plan(
        ShipmentFacts facts,
        EtrnGroupingPolicy? policy = null)
    {
        // A null policy falls back to the default policy, so callers may omit it.
        policy ??= EtrnGroupingPolicy.Default;

        // 1. Шаг 1 и 2: по остановке, затем по грузоотправителю.
        var parts = new List<(StopFacts Stop, Party Consignor, bool Primary, List<ShippedLine> Lines)>();
        // Stop order fixes the order of parts, which decides which bucket a later part merges into
        // and which index ConsignorIndex returns.
        foreach (var stop in facts.Stops.OrderBy(s => s.Sequence))
        {
            // Нулевые отгрузки в документ не входят.
            var shipped = stop.Lines.Where(l => l.ShippedQuantity > 0).OrderBy(l => l.LineNo).ToList();
            // A stop whose lines all shipped zero yields no part, so ForStop later reports it as
            // etrn.stop_empty.
            if (shipped.Count == 0) continue; // остановка без отгрузки → нет накладной

            // The primary consignor's lines come first, then alternates by identity string;
            // ConsignorIndex relies on this order being stable.
            foreach (var g in shipped
                         .GroupBy(l => ConsignorOf(l, facts, policy))
                         .OrderBy(g => g.Key.Primary ? 0 : 1)
                         .ThenBy(g => g.Key.Identity))
            {
                parts.Add((stop, g.Key.Consignor, g.Key.Primary, g.ToList()));
            }
        }

        // 2. Склейка (после разбиения по грузоотправителю): части с тем же грузополучателем,
        // тем же адресом и тем же грузоотправителем попадают в одну накладную.
        var consolidated = new List<List<(StopFacts Stop, Party Consignor, bool Primary, List<ShippedLine> Lines)>>();
        foreach (var part in parts)
        {
            // A part joins the first bucket whose first part has the same consignee, address and
            // consignor; only b[0] is compared. With merging on, stops 1 and 3 for one consignee
            // at one address give a bucket covering [1, 3], while a stop 2 for someone else stays
            // alone.
            var into = policy.MergeStopsOfSameConsignee
                ? consolidated.FirstOrDefault(b =>
                    SameConsignee(b[0].Stop.Destination, part.Stop.Destination)
                    && SameAddress(b[0].Stop.Destination.Address, part.Stop.Destination.Address)
                    && PartyIdentity(b[0].Consignor) == PartyIdentity(part.Consignor))
                : null;

            if (into is null)
                consolidated.Add([part]);
            else
                into.Add(part);
        }

        // Остановки, разделенные по грузоотправителям.
        var splitStops = parts.GroupBy(p => p.Stop.Sequence).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();

        // Rule: R2 if the consignor is an alternate or any covered stop was split, otherwise R4
        // for several stops and R3 for one.
        return consolidated.Select(b =>
        {
            var stops = b.Select(p => p.Stop.Sequence).Distinct().OrderBy(n => n).ToList();
            var first = b[0];
            var joined = string.Join("+", stops);
            // Primary groups get no tag. Alternates get "-c" plus the INN or a hash prefix, so a
            // key looks like "s1+3" or "s2-c7701234567".
            var tag = first.Primary ? "" : "-c" + ConsignorTag(first.Consignor);
            // The number is shipment number, "/", then the joined stops; alternates add "-N". N is
            // the consignor's 1-based position among the parts of the first stop, so an alternate
            // beside a primary at stop 2 gives "…/2-2".
            return new TransportDocumentGroup(
                Key: "s" + joined + tag,
                ShipmentId: facts.ShipmentId,
                Number: facts.Number + "/" + joined + (first.Primary ? "" : $"-{ConsignorIndex(parts, first)}"),
                Stops: stops,
                Consignee: first.Stop.Destination,
                DeliveryAddress: first.Stop.Destination.Address,
                Consignor: first.Consignor,
                DefaultConsignor: first.Primary,
                Lines: b.SelectMany(p => p.Lines.Select(l => new TransportDocumentLine(p.Stop.Sequence, l.LineNo))).ToList(),
                Rule: !first.Primary || stops.Any(splitStops.Contains) ? RuleSplitByConsignor
                    : stops.Count > 1 ? RuleMergedStops : RuleOnePerStop);
        }).ToList();
    }

    /// <summary>
    /// Rebuilds the plan and matches by key; returns null when no group has that key.
    /// </summary>
    public static TransportDocumentGroup? Find(ShipmentFacts facts, string key,
        EtrnGroupingPolicy? policy = null) =>
        Plan(facts, policy).FirstOrDefault(g => g.Key == key);

    public static IReadOnlyList<TransportDocumentGroup> ForStop(
        ShipmentFacts facts,
        int stopSequence,
        EtrnGroupingPolicy? policy = null)
    {
        // Keeps only the groups whose Covers check accepts the stop; if none remain, the code
        // below works out why.
        var groups = Plan(facts, policy).Where(g => g.Covers(stopSequence)).ToList();
        if (groups.Count == 0)
        {
            // Distinguishes a stop missing from the shipment from a stop that exists but shipped
            // nothing.
            if (facts.Stops.All(s => s.Sequence != stopSequence))
                throw new DomainException("etrn.stop_not_dispatched",
                    $"Shipment {facts.Number} has no dispatched stop {stopSequence}.");
            throw new DomainException("etrn.stop_empty",
                $"Stop {stopSequence} of {facts.Number} received nothing: no waybill.");
        }
        return groups;
    }

    // ---- внутреннее -------------------------------------------------------------

    private static (Party Consignor, bool Primary, string Identity) ConsignorOf(
        ShippedLine line, ShipmentFacts facts, EtrnGroupingPolicy policy)
    {
        // A line gets an alternate consignor only if it has a source order and the policy maps
        // that order to a party. That party must also differ from the shipment consignor; a
        // mapping to the same party stays primary.
        if (line.SourceOrderId is not null
            && policy.ConsignorBySourceOrder?.GetValueOrDefault(line.SourceOrderId) is { } alt
            && PartyIdentity(alt) != PartyIdentity(facts.Consignor))
        {
            return (alt, false, PartyIdentity(alt));
        }
        return (facts.Consignor, true, PartyIdentity(facts.Consignor));
    }

    private static int ConsignorIndex(
        List<(StopFacts Stop, Party Consignor, bool Primary, List<ShippedLine> Lines)> parts,
        (StopFacts Stop, Party Consignor, bool Primary, List<ShippedLine> Lines) part)
    {
        // Индекс по грузоотправителям одной и той же остановки — стабильный (parts уже
        // отсортированы: основной грузоотправитель первым, затем по идентичности).
        return parts.Where(p => p.Stop.Sequence == part.Stop.Sequence)
                    .ToList()
                    .FindIndex(p => PartyIdentity(p.Consignor) == PartyIdentity(part.Consignor)) + 1;
    }

    internal static bool SameConsignee(Party a, Party b) =>
        PartyIdentity(a) == PartyIdentity(b);

    /// <summary>ИНН надежнее кода 1С; код 1С используется, когда ИНН не заведен,
    /// иначе — нормализованное название.</summary>
    internal static string PartyIdentity(Party? p)
    {
        if (p is null) return "";
        // The KPP is appended, possibly empty, so two parties with one INN but different KPPs are
        // treated as different parties.
        if (!string.IsNullOrWhiteSpace(p.Ids.Inn)) return "inn:" + p.Ids.Inn.Trim() + "/" + p.Ids.Kpp?.Trim();
        if (!string.IsNullOrWhiteSpace(p.Ids.OneCCounterpartyId)) return "1c:" + p.Ids.OneCCounterpartyId.Trim();
        return "name:" + Normalize(p.Name);
    }

    /// <summary>
    /// Addresses match after dropping case and non-alphanumerics, e.g. "Main St., 5" and "main st
    /// 5" both become "mainst5".
    /// </summary>
    private static bool SameAddress(string a, string b) => Normalize(a) == Normalize(b);

    /// <summary>Тег грузоотправителя: ИНН, а без него — первые 8 hex SHA-256 от идентичности.</summary>
    private static string ConsignorTag(Party? p)
    {
        if (!string.IsNullOrWhiteSpace(p?.Ids.Inn))
            return p.Ids.Inn.Trim();

        // Without an INN, the tag is the first 8 hex characters, lowercased, of SHA-256 over the
        // UTF-8 identity string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(PartyIdentity(p))))[..8].ToLowerInvariant();
    }

    /// <summary>Сравнение без учета регистра, пробелов и знаков препинания.</summary>
    private static string Normalize(string? s) =>
        new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
