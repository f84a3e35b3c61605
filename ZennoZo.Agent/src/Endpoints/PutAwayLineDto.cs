namespace ZennoZo.Agent.Endpoints;

/// <summary>Строка задания размещения: сколько разместить, куда советуем и что уже размещено.</summary>
public sealed record PutAwayLineDto(
    int LineNo, int SourceLineNo, Guid ProductId, string ProductName, string Unit, decimal Quantity,
    decimal Placed, decimal Remaining, bool Tracked, int RemainingCodes, string State, string StateAfter,
    LocationDto? Suggested, IReadOnlyList<PutAwayPlacementDto> Placements);

/// <summary>Одно размещение строки: куда, сколько и по совету ли.</summary>
public sealed record PutAwayPlacementDto(
    Guid MovementId, LocationDto? Location, decimal Quantity, bool FollowedSuggestion, DateTimeOffset At, int Codes);
