/*
 * Runs the given asynchronous work inside one transaction and returns its result.
 */
namespace ZennoZo.Application.Abstractions;

public interface IUnitOfWork
{
    Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct = default);
}
