using System.Linq;

namespace ZennoZo.Domain.Outbound;

/// <summary>
/// The dispatch-time snapshot of a shipped shipment — the <i>codes tier</i> of the Outbound Dossier.
/// Built by the adapter from the exchange for the probe, derived by Domain from the
/// snapshot <c>Line</c>s at dispatch, then walked by the producer when it flattens the wire body.
/// Exchange-neutral: no IReadOnlyList&lt;CodeItem&gt;; short shipments are handled per
/// <see cref="ShipmentFacts.Policy"/>.
///
/// <para>The producer reads every citation it writes from these records: <c>po_number</c> /
/// <c>order_document_id</c> / <c>order_document_code</c> from each stop's <see cref="Documents"/> (not
/// Dossier.Trip — Dossier is multi-valued, and Trip is reserved); <c>destination_iln</c>
/// <i>and</i> <c>loading_iln</c> = the pickup warehouse ILN from <see cref="Consignor"/>; <c>delivery_iln</c>
/// from each stop's <see cref="StopFacts.Destination"/>.</para>
/// </summary>
public sealed record ShipmentFacts(
    Guid ShipmentId,
    string Number,                                 // citation, never PK
    IReadOnlyList<SourceDocumentRef> Documents,    // trip-level
    Party Consignor,                               // pickup warehouse — consignor_identification_code AND consignor_gln.value AND loading_iln
    RouteInfo Route,
    DateTimeOffset DispatchedAt,
    string DispatchedBy,                           // the BFF username
    IReadOnlyList<StopFacts> Stops,
    ShortShipmentPolicy Policy = ShortShipmentPolicy.RequireResolution,
    IReadOnlyList<ShortageFact>? Shortages = null)
{
    /// <summary>The stop whose sequence is <paramref name="sequence"/> — the producer looks up by
    /// <c>StopSequence</c> before reading <c>po_number</c> / <c>delivery_iln</c> off the stop's citations.</summary>
    public StopFacts Stop(int sequence) => Stops.Single(s => s.Sequence == sequence);

    /// <summary>The <c>SourceOrderId</c>s across every stop's lines, deduplicated, first-order-wins, null
    /// dropped — the provenance citation set the receiving-side matcher reads (<i>not</i>
    /// first-match-wins, the consumer takes <c>SourceOrderIds.Count==1</c> as “trustworthy” and
    /// anything else as unknown, because a stop may cite a bundled warehouse document).
    /// An operator-catalogue code's <c>SourceOrderId</c> is null, so a marketplace-only stop's list
    /// is empty.</summary>
    public IReadOnlyList<string> SourceOrderIds =>
        Stops.SelectMany(s => s.Lines).Select(l => l.SourceOrderId).OfType<string>()
             .Distinct().ToList();
}
