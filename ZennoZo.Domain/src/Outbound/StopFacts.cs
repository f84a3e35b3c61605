using System.Linq;

namespace ZennoZo.Domain.Outbound;

/// <summary>One destination stop, the producer's per-barcode walk: the citations it
/// prints and the lines it walks emit from. <see cref="Lines"/> is a stop-level <c>IReadOnlyList</c> the
/// producer walks <i>without</i> a stop nest-join and without a <c>Union</c> back to the backing build;
/// the <see cref="ShippedLine.SourceOrderId"/> a line may cite is that line's own — <i>served stock carries none</i>.</summary>
public sealed record StopFacts(
    int Sequence,
    Party Destination,                              // producer: delivery_iln = Destination.Iln, party_info.name = Name, invoice_to_iln = Iln
    IReadOnlyList<SourceDocumentRef> Documents,     // this stop's po_number / order_document_id / order_document_code — walked per stop:
                                                    //   one stop may cite a bundled warehouse order another does not
    IReadOnlyList<ShippedLine> Lines)
{
    /// <summary>Every code this stop's lines hold — the <see cref="ShippedLine.Codes"/> of each line,
    /// flattened into ONE list in line order.</summary>
    public IReadOnlyList<string> Codes => Lines.SelectMany(l => l.Codes).ToList();

    /// <summary>The line stamped with <paramref name="lineNo"/> — the producer selects the line by
    /// <c>LineNo</c> (the stable <c>GTIN+FacilityCode+LineNo</c> link), not by row
    /// position.</summary>
    public ShippedLine Line(int lineNo) => Lines.Single(l => l.LineNo == lineNo);
}
