namespace ZennoZo.Agent.Endpoints;

/// <summary>Строка задачи. <c>ReconciliationMode</c> — стабильное имя режима сверки.</summary>
public sealed record TaskLineDto(
    int LineNo, Guid ProductId, string ProductName, string? Gtin, string Unit,
    decimal ExpectedQuantity, decimal ProcessedQuantity, decimal ActualQuantity, string ReconciliationMode);
