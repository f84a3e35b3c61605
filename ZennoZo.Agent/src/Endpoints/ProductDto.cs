namespace ZennoZo.Agent.Endpoints;

/// <summary>Карточка товара для формы ввода товара.</summary>
public sealed record ProductDto(
    Guid Id, string Name, string? Gtin, string Unit, bool Marked);
