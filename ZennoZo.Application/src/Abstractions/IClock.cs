/*
 * Exposes the current UTC time through an interface so that callers can inject it.
 */
namespace ZennoZo.Application.Abstractions;

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
