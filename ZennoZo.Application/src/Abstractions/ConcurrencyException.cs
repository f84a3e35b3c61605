/*
 * Exception type that carries only a message and no other data.
 */
namespace ZennoZo.Application.Abstractions;

public sealed class ConcurrencyException : Exception
{
    public ConcurrencyException(string message) : base(message) { }
}
