namespace ZennoZo.Application.Abstractions;

/// <summary>
/// Результат записи выполненной строки задания обратно в источник.
/// <paramref name="Posted"/> — true, если документ проведён, false — если сохранён как черновик,
/// null — не применимо.
/// </summary>
public sealed record WriteBackResult(
    WriteBackOutcome Outcome,
    string? Reference = null,
    bool? Posted = null,
    string? Message = null);
