/*
 * Enumerations for incoming Vsd match state, disposition kinds, Mercury transaction types and
 * warehouse purpose. Only WarehousePurpose carries JsonStringEnumConverter and is written to JSON
 * by member name.
 */
using System.Text.Json.Serialization;

namespace ZennoZo.Domain.Mercury;

public enum IncomingVsdMatchState
{
    Unmatched,
    Matched,
    NeedsReview,
    ConfirmedByPerson,
    Extinguished,
}

public enum MercuryDispositionKind { RetailSale, Disposal, Loss }

public enum MercuryTransactionType
{
    TransportWithOwnerChange,
    TransportWithoutOwnerChange,
    OwnerChangeWithoutTransport,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WarehousePurpose { Distribution, Retail, Mixed }
