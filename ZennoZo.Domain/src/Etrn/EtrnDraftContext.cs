namespace ZennoZo.Domain.Etrn;

/// <summary>Extra facts supplied when drafting a ЭТрН: the shipper, the loading address and per-product
/// measurements keyed by <see cref="Guid"/>.</summary>
public sealed record EtrnDraftContext(
    EtrnParty? Shipper = null,
    string? LoadingAddress = null,
    IReadOnlyDictionary<Guid, EtrnUnitMeasures>? Measures = null);
