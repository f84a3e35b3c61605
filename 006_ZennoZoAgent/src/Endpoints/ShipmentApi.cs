using ZennoZo.Domain.Outbound;

namespace ZennoZo.Agent.Endpoints;

/// <summary>Отгрузки: формы запросов рейса.</summary>
public static class ShipmentApi
{
    /// <summary>Машина рейса.</summary>
    public sealed record VehicleRequest(string Id, string Plate, string? Description, string? TrailerPlate);

    /// <summary>Участник рейса (перевозчик, получатель) в форме вебфронта.</summary>
    public sealed record PartyRequest(string Name, string? Address, string? Inn, string? Kpp,
        string? EtrnParticipantId = null, string? OneCCounterpartyId = null,
        string? MercuryBusinessEntityGuid = null, string? MercuryEnterpriseGuid = null)
    {
        public Party ToParty() => new(Name, Address,
            new PartyIds(Inn, Kpp, EtrnParticipantId, OneCCounterpartyId, MercuryBusinessEntityGuid, MercuryEnterpriseGuid));
    }
}
