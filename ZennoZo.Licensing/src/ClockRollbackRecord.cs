namespace ZennoZo.Licensing;

/// <summary>Последний замеченный перевод часов назад: когда замечен, какое время уже видели, текст для UI.</summary>
public sealed record ClockRollbackRecord(DateTimeOffset DetectedAtUtc, DateTimeOffset HighestObservedUtc, string Message);
