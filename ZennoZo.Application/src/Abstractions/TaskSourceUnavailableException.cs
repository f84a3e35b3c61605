/*
 * Sealed exception type carrying a message and, optionally, the underlying cause.
 */
namespace ZennoZo.Application.Abstractions;

public sealed class TaskSourceUnavailableException : Exception
{
    public TaskSourceUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
