namespace ZennoZo.Domain.Outbound;

/// <summary>
/// A party of a shipment: consignor, destination (consignee) or carrier — its name,
/// address and the identifiers the outside systems know it by.
/// </summary>
public sealed record Party(string Name, string? Address, PartyIds Ids);

/// <summary>
/// Identifiers of a <see cref="Party"/>: ИНН/КПП, the ЭТрН participant, the 1С
/// counterparty and the Mercury business entity and enterprise. Any of them may be unknown.
/// </summary>
public sealed record PartyIds(
    string? Inn = null,
    string? Kpp = null,
    string? EtrnParticipantId = null,
    string? OneCCounterpartyId = null,
    string? MercuryBusinessEntityGuid = null,
    string? MercuryEnterpriseGuid = null);
