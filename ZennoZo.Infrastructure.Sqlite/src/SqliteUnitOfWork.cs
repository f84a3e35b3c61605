using ZennoZo.Application.Abstractions;

namespace ZennoZo.Infrastructure.Sqlite;

/// <summary>
/// Транзакция поверх <see cref="SqliteDatabase"/> — того же подключения, что и репозитории.
/// </summary>
public sealed class SqliteUnitOfWork : IUnitOfWork
{
    private SqliteDatabase db;

    public SqliteUnitOfWork(SqliteDatabase db) => this.db = db;

    /// <summary>
    /// Runs on the same SqliteDatabase the repositories lease from, so their calls inside work join
    /// this transaction.
    /// </summary>
    public Task<T> InTransactionAsync<T>(Func<Task<T>> work, CancellationToken ct = default) =>
        db.InTransactionAsync(work, ct);
}
