/*
 * Builds unsigned ЭТрН drafts from shipment facts. FromFacts asks TransportDocumentGrouping for a
 * plan and turns each planned group into one draft through ForGroup, while ForStop drafts only the
 * first group planned for a single stop. ForGroup resolves the shipper and loading address, turns
 * the group's shipped lines into cargo lines scaled by per-product measures from the context, and
 * selects supporting documents. It then stamps the draft with a SHA-256 of the whole facts.
 * ForIncoming builds a shell draft for a document received from a provider, identified only by the
 * provider's document id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZennoZo.Domain.Common;
using ZennoZo.Domain.Outbound;

namespace ZennoZo.Domain.Etrn;

/// <summary>Из фактов отгрузки — ЭТрН-документы (черновики, ещё не подписанные).</summary>
public static class EtrnDraftFactory
{
    public static IReadOnlyList<EtrnDraft> FromFacts(ShipmentFacts facts, EtrnDraftContext? context = null, EtrnGroupingPolicy? policy = null)
        => TransportDocumentGrouping.Plan(facts, policy).Select(g => ForGroup(facts, g, context)).ToList();

    /// <summary>
    /// Only element [0] of the stop's grouping is drafted, so any further group for that stop is
    /// ignored here.
    /// </summary>
    public static EtrnDraft ForStop(ShipmentFacts facts, int stopSequence, EtrnDraftContext? context = null)
        => ForGroup(facts, TransportDocumentGrouping.ForStop(facts, stopSequence)[0], context);

    /// <summary>
    /// The hash covers the entire facts serialized with EtrnDraft.CanonicalJson, not just one
    /// group, so every draft built from the same facts carries the same uppercase hex fingerprint.
    /// </summary>
    public static string FactsSha256(ShipmentFacts facts)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(facts, EtrnDraft.CanonicalJson))));

    public static EtrnDraft ForGroup(ShipmentFacts facts, TransportDocumentGroup group, EtrnDraftContext? context = null)
    {
        context ??= new EtrnDraftContext();
        // Rejects a group planned from different facts, because its line and stop references would
        // be resolved against the wrong shipment.
        if (group.ShipmentId != facts.ShipmentId)
            throw new DomainException("etrn.group_foreign", $"Group {group.Key} belongs to another shipment.");

        // Отправитель: сначала — из фактов, недостающее — из настроек.
        var shipper = group.DefaultConsignor
            ? Merge(facts.Consignor, context.Shipper)
            : group.Consignor is null ? null : ToParty(group.Consignor);
        // Null arises when an explicit group consignor is missing, or when the default consignor
        // has no party in the facts and Merge returns the null configured shipper.
        if (shipper is null)
            throw new DomainException("etrn.shipper_unknown", "The shipment names no shipper and no organization is configured for ЭТрН.");
        // Precedence flips by case: for the default consignor the facts address beats the
        // configured loading address, while for an explicit consignor the configured address wins;
        // blank strings are skipped and "" is the last resort.
        var loading = group.DefaultConsignor
            ? FirstNonEmpty(facts.Consignor?.Address, context.LoadingAddress, shipper.Address) ?? ""
            : FirstNonEmpty(context.LoadingAddress, facts.Consignor?.Address, shipper.Address) ?? "";

        var route = facts.Route;
        // Lines with zero shipped quantity are dropped, so they neither become cargo nor mark
        // their order as belonging to this draft.
        var shipped = group.Lines.Select(r => facts.Stop(r.StopSequence).Line(r.LineNo)).Where(l => l.ShippedQuantity > 0).ToList();
        var cargo = shipped.OrderBy(l => l.LineNo).Select(l =>
        {
            // Without measures for the product, the weights, volume and package count are all
            // null. With GrossKg 2.5 and 4 shipped, gross is 10 kg. With 6 units per package and
            // 14 shipped, Math.Ceiling gives 3 packages. A package size of zero yields null.
            var m = context.Measures?.GetValueOrDefault(l.ProductId);
            return new EtrnCargoLine(
                l.LineNo, l.ProductName, l.Gtin, l.Unit, l.ShippedQuantity, l.Codes.Count, l.SourceOrderNumber,
                m?.GrossKg * l.ShippedQuantity, m?.NetKg * l.ShippedQuantity, m?.VolumeM3 * l.ShippedQuantity,
                m?.UnitsPerPackage is { } u and > 0 ? (int?)Math.Ceiling(l.ShippedQuantity / u) : null);
        }).ToList();

        // Сопроводительные документы: документы заказов, чьи строки ушли в другую накладную, не прикладываются.
        var ownOrders = shipped.Select(l => l.SourceOrderId).OfType<string>().ToHashSet();
        // These are orders with shipped lines somewhere in the group's stops but none among this
        // group's own lines, meaning their goods travel under another draft.
        var otherOrders = (from s in @group.Stops select facts.Stop(s) into stop from l in stop.Lines
                           where l.ShippedQuantity > 0 select l.SourceOrderId).OfType<string>().Where(o => !ownOrders.Contains(o)).ToHashSet();
        // A stop document whose Kind ends in "order" is dropped if its Id is one of those other
        // orders, so "SalesOrder" B goes while an "invoice" for B stays. Shipment-level documents
        // are always appended, and DistinctBy keeps the first (Kind, Id) seen, so the stop's copy
        // wins.
        var supporting = group.Stops.SelectMany(s => facts.Stop(s).Documents)
            .Where(d => !d.Kind.EndsWith("order", StringComparison.OrdinalIgnoreCase) || !otherOrders.Contains(d.Id))
            .Concat(facts.Documents)
            .Select(d => new EtrnSupportingDocument(d.Kind, d.Id, d.Number, d.Date))
            .DistinctBy(d => (d.Kind, d.Id)).ToList();

        // The draft takes the group's first stop and number. The date is the UTC calendar day of
        // DispatchedAt, so a dispatch at 01:30 +03:00 falls on the previous day.
        return new EtrnDraft(
            facts.ShipmentId, facts.Number, group.Stops[0], group.Number,
            DateOnly.FromDateTime(facts.DispatchedAt.UtcDateTime),
            shipper, ToParty(group.Consignee), route.Carrier is null ? null : ToParty(route.Carrier),
            new EtrnVehicle(route.Vehicle.Id, route.Vehicle.Plate, route.Vehicle.Description, route.Vehicle.TrailerPlate),
            route.Driver is null ? null : new EtrnDriver(route.Driver.Name, route.Driver.LicenseNumber, route.Driver.Phone),
            loading, group.DeliveryAddress ?? "", facts.DispatchedAt, cargo, supporting,
            FactsSha256(facts), group.Key, group.Stops);
    }

    /// <summary>
    /// A draft for an incoming document has an empty shipment id, stop 0, no cargo and a blank
    /// vehicle. Its number falls back to the provider id, and its time is midnight UTC of the date.
    /// The fingerprint and the "in:" key depend only on the provider id, so repeated receipts of
    /// one document match.
    /// </summary>
    public static EtrnDraft ForIncoming(string providerDocumentId, string number, DateOnly date,
        EtrnParty shipper, EtrnParty consignee, EtrnParty? carrier, string? unloadingPoint)
        => new(Guid.Empty, number ?? providerDocumentId, 0, number ?? providerDocumentId, date,
            shipper, consignee, carrier,
            new EtrnVehicle("", "", null, null), null, "", unloadingPoint ?? consignee.Address ?? "",
            new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
            Array.Empty<EtrnCargoLine>(), Array.Empty<EtrnSupportingDocument>(),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("incoming:" + providerDocumentId))),
            "in:" + providerDocumentId);

    private static EtrnParty ToParty(Party p) => new(p.Name, p.Ids.Inn, p.Ids.Kpp, p.Address, p.Ids.EtrnParticipantId, p.Ids.OneCCounterpartyId);

    /// <summary>
    /// Facts win field by field, and the configured party fills only null Inn, Kpp, Address and
    /// ParticipantId; an empty string from the facts is not null and is kept. Name and the 1C id
    /// come from the facts alone.
    /// </summary>
    private static EtrnParty Merge(Party? facts, EtrnParty? configured)
    {
        if (facts is null) return configured!;
        var f = ToParty(facts);
        return configured is null ? f : f with
        {
            Inn = f.Inn ?? configured.Inn, Kpp = f.Kpp ?? configured.Kpp,
            Address = f.Address ?? configured.Address, ParticipantId = f.ParticipantId ?? configured.ParticipantId,
        };
    }

    /// <summary>
    /// Whitespace-only values count as empty, and null is returned when every value is empty.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
