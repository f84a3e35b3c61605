using ZennoZo.Domain.Outbound;

namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Policy for grouping route stops into ETRN transport documents.
/// </summary>
/// <param name="MergeStopsOfSameConsignee">
/// Merge stops with identical consignee into one transport document.
/// When false, each stop is a separate transport document (even for the same consignee).
/// </param>
/// <param name="ConsignorBySourceOrder">
/// Optional: per store-order consignor override.
/// Key = store order / source document ID.
/// </param>
public sealed record EtrnGroupingPolicy(
    bool MergeStopsOfSameConsignee = false,
    IReadOnlyDictionary<string, Party>? ConsignorBySourceOrder = null)
{
    /// <summary>
    /// Default policy: no merging, each shipment stop = separate doc.
    /// </summary>
    public static EtrnGroupingPolicy Default { get; } = new(false, null);
}
