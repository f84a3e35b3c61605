using ZennoZo.Domain.Etrn;

namespace ZennoZo.Application.Regulation;

/// <summary>Входящий титул ЭТрН у провайдера (<see cref="IEtrnProviderClient.GetIncomingMessages"/>).</summary>
public sealed record EtrnIncomingMessage(
    string ProviderDocumentId,
    string? ProviderTitleId,
    EtrnTitleKind Kind,
    string FileName,
    byte[] Xml,
    DateTimeOffset ReceivedAt);
