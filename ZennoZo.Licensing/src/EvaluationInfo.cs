namespace ZennoZo.Licensing;

/// <summary>Пробный период: когда начался, когда кончается, сколько дней осталось и идёт ли он сейчас.</summary>
public sealed record EvaluationInfo(DateTimeOffset FirstSeenUtc, DateTimeOffset EndsAt, int DaysLeft, bool InWindow);
