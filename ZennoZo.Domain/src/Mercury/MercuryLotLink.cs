/*
 * Immutable value linking one stock entry GUID to one lot Id.
 */
namespace ZennoZo.Domain.Mercury;

public sealed record MercuryLotLink(
    string StockEntryGuid,
    Guid LotId,
    string Source,
    DateTimeOffset LinkedAt,
    string LinkedBy
);
