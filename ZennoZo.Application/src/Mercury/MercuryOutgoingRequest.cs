using ZennoZo.Domain.Mercury;

namespace ZennoZo.Application.Mercury;

/// <summary>
/// Input record for outgoing waybill (product consignment) submission.
/// </summary>
/// <param name="LocalTransactionId">Unique transaction identifier.</param>
/// <param name="Initiator">Login of the person initiating the shipment.</param>
/// <param name="DeliveryDate">Delivery date and time with timezone offset.</param>
/// <param name="Consignor">Sender of the cargo.</param>
/// <param name="Consignee">Receiver of the cargo.</param>
/// <param name="Consignments">Consignments included in the shipment.</param>
/// <param name="TransactionType">Type of transaction.</param>
/// <param name="VehicleNumber">Transport vehicle registration plate number (optional).</param>
/// <param name="TrailerNumber">Trailer or semi-trailer registration plate number (optional).</param>
/// <param name="WaybillNumber">Waybill number (optional).</param>
/// <param name="WaybillDate">Waybill date (optional).</param>
/// <param name="PurposeGuid">GUID of the purpose of product movement (optional).</param>
/// <param name="CargoExpertized">Cargo expertise indicator (optional).</param>
public sealed record MercuryOutgoingRequest(
    string LocalTransactionId,
    string Initiator,
    DateTimeOffset DeliveryDate,
    MercuryParty Consignor,
    MercuryParty Consignee,
    IReadOnlyList<MercuryOutgoingConsignment> Consignments,
    MercuryTransactionType TransactionType,
    string? VehicleNumber,
    string? TrailerNumber,
    string? WaybillNumber,
    DateOnly? WaybillDate,
    string? PurposeGuid,
    string? CargoExpertized);
