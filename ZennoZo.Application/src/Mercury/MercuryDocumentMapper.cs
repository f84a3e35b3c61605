/*
 * Declares two positional records that carry incoming request data and outgoing consignment data,
 * using the domain layer's MercuryParty type for both parties.
 */
using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Partial defaults to false, so callers may omit it, and WaybillDate may be null.
/// </summary>
public sealed record MercuryIncomingRequest(
    string LocalTransactionId,
    string Initiator,
    string VetDocumentUuid,
    DateTimeOffset DeliveryDate,
    MercuryParty Consignor,
    MercuryParty Consignee,
    string ProductGuid,
    string SubProductGuid,
    decimal Volume,
    string Unit,
    string UnitGuid,
    string WaybillNumber,
    DateOnly? WaybillDate,
    bool Partial = false);

public sealed record MercuryOutgoingConsignment(
    string Id,
    string SourceGuid,
    string SourceUuid,
    decimal Volume,
    string Unit,
    string UnitGuid);
