using ZennoZo.Domain.Outbound;

namespace ZennoZo.Domain.Catalog;

/// <summary>
/// A counterparty mirrored from 1C: a customer, supplier or carrier, with the identifiers
/// the ЭДО and ЭТрН operators know it by.
/// </summary>
public sealed record Counterparty(
    string OneCId,
    string Name,
    string? Inn,
    string? Kpp,
    string? CountryCode,
    string? Address,
    string? EdoParticipantId,
    string? EtrnParticipantId)
{
    /// <summary>The counterparty as a shipment party, at <paramref name="address"/> or its own address.</summary>
    public Party ToParty(string? address = null) =>
        new(Name, address ?? Address,
            new PartyIds(Inn, Kpp, EtrnParticipantId: EtrnParticipantId, OneCCounterpartyId: OneCId));
}
