/*
 * Enumerations for Mercury vet document type and status, allocation policy, reconciliation results
 * and stock entry status. Only MercuryAllocationPolicy carries JsonStringEnumConverter, so its
 * JSON uses member names while the rest keep positional numbers.
 */
using System.Text.Json.Serialization;
using ZennoZo.Domain.Common;

namespace ZennoZo.Domain.Mercury;

public enum MercuryVetDocumentType { Incoming, Outgoing, Transport, Productive, Returnable }

public enum MercuryVetDocumentStatus { Created, Confirmed, Withdrawn, Utilized, Finalized }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MercuryAllocationPolicy { Fefo, Fifo, Manual }

public enum MercuryReconciliationState
{
    Matched,
    QuantityMismatch,
    MissingInMercury,
    MissingInZennoZo,
    StaleMercuryVersion,
    NeedsReview,
}

public enum MercuryStockEntryStatus { Active, Superseded, Consumed, Withdrawn }
