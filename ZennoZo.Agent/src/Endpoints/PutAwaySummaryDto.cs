namespace ZennoZo.Agent.Endpoints;

/// <summary>Компактная карточка задачи размещения — без отсканированных значений.</summary>
public sealed record PutAwaySummaryDto(Guid Id, string Status, decimal Total, decimal Placed);
