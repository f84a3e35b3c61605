/*
 * Builds the JSON bodies of two write-back operations, acceptance and placement, as anonymous
 * objects serialised with Web defaults. Every body carries its own operation id and the receipt
 * task's id and source id, and a placement also names the acceptance it follows. Product ids,
 * GTINs and location codes come from the lookups passed in. A product or location missing from
 * those lookups gives null in the body rather than an error. Discrepancy types, resolutions and
 * line states are written with ToString, since these options carry no enum converter. A null
 * MarkedCodes list becomes an empty array.
 */
using System.Text.Json;
using ZennoZo.Domain.Catalog;
using ZennoZo.Domain.Locations;
using ZennoZo.Domain.PutAway;
using ZennoZo.Domain.Receiving;
using ZennoZo.Domain.Tasks;

namespace ZennoZo.Application.Sync;

/// <summary>
/// Тела операций, которые сканер записывает в 1С. Поле <c>type</c> выбирает операцию в
/// <c>OneCAdapterWriteBack.KindOf</c>; приёмка несёт те же факты, что читает
/// <c>FrozenAcceptanceFacts</c>, — это замороженный снимок приёмки.
/// </summary>
public static class OneCContract
{
    /// <summary>camelCase, как принимает 1С и как читает FrozenAcceptanceFacts.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Итоги приёмки: по строке принято, карантин, брак, отказ, недостача и коды.</summary>
    public static string Acceptance(
        Guid id, WarehouseTask receipt, ReceiptResult result, IReadOnlyDictionary<Guid, Product> products) =>
        JsonSerializer.Serialize(new
        {
            type = "ACCEPTANCE",
            operationId = id,
            taskId = receipt.Id,
            sourceId = receipt.SourceId,
            number = result.Number,
            occurredAt = result.ConfirmedAt,
            confirmedBy = result.ConfirmedBy,
            lines = result.Lines.Select(l => new
            {
                lineNo = l.LineNo,
                productId = l.ProductId,
                productOneCId = products.GetValueOrDefault(l.ProductId)?.OneCId,
                gtin = l.Gtin,
                productName = l.ProductName,
                unit = l.Unit,
                expected = l.Expected,
                accepted = l.Accepted,
                quarantined = l.Quarantined,
                damaged = l.Damaged,
                rejected = l.Rejected,
                missing = l.Missing,
                codes = Codes(l.AcceptedCodes, "ACCEPTED")
                    .Concat(Codes(l.QuarantinedCodes, "QUARANTINED"))
                    .Concat(Codes(l.DamagedCodes, "DAMAGED"))
                    .Concat(Codes(l.RejectedCodes, "REJECTED")),
            }),
            discrepancies = result.Discrepancies.Select(d => new
            {
                type = d.Type.ToString(),
                lineNo = d.LineNo,
                quantity = d.Quantity,
                resolution = d.Resolution?.ToString(),
                note = d.Note,
                resolutionNote = d.ResolutionNote,
            }),
        }, Json);

    /// <summary>Размещение принятого товара по ячейкам; идёт после приёмки <paramref name="acceptanceId"/>.</summary>
    public static string Placement(
        Guid id, Guid acceptanceId, WarehouseTask receipt, PutAwayTask putAway,
        IReadOnlyDictionary<Guid, Product> products, LocationTree locations) =>
        JsonSerializer.Serialize(new
        {
            type = "PLACEMENT",
            operationId = id,
            acceptanceId,
            taskId = receipt.Id,
            sourceId = receipt.SourceId,
            number = receipt.Number,
            occurredAt = putAway.CompletedAt,
            lines = putAway.Lines.Select(l => new
            {
                lineNo = l.LineNo,
                sourceLineNo = l.Spec.SourceLineNo,
                productId = l.ProductId,
                productOneCId = products.GetValueOrDefault(l.ProductId)?.OneCId,
                gtin = products.GetValueOrDefault(l.ProductId)?.Gtin,
                productName = l.Spec.ProductName,
                unit = l.Spec.Unit,
                state = l.State.ToString(),
                placements = l.Placements.Select(p => new
                {
                    locationId = p.LocationId,
                    locationCode = locations.Find(p.LocationId)?.Code,
                    locationPath = locations.Find(p.LocationId) is null ? null : locations.Path(p.LocationId),
                    quantity = p.Quantity,
                    at = p.At,
                    codes = p.MarkedCodes ?? [],
                }),
            }),
        }, Json);

    /// <summary>
    /// Tags each code with the state it was received in, keeping raw and identity as the
    /// ReceiptCode holds them. Acceptance joins the four lists into one flat codes array per line,
    /// in the fixed order accepted, quarantined, damaged, rejected. For example, a line with two
    /// accepted codes and one damaged code gives three entries, with the damaged one last. Empty
    /// lists add nothing.
    /// </summary>
    private static IEnumerable<object> Codes(IReadOnlyList<ReceiptCode> codes, string state) =>
        codes.Select(c => new { raw = c.Raw, identity = c.Identity, state });
}
