using System.Text.Json;
using System.Text.Json.Serialization;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.External;

/// <summary>
/// Тайминг операции: интервал между попытками в минутах и предельное число попыток.
/// </summary>
public sealed record ExternalOperationTiming(int AttemptIntervalMinutes, int MaxAttempts)
{
    /// <summary>
    /// 12 attempts 30 minutes apart leave 11 intervals, so 330 minutes pass between the first
    /// attempt and the last.
    /// </summary>
    public static readonly ExternalOperationTiming Default = new(30, 12);
}
