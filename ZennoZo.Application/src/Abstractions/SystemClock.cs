/*
 * Implements IClock with DateTimeOffset.UtcNow, the system time at zero offset.
 */
namespace ZennoZo.Application.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
