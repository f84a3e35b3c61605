/*
 * Wraps one connection and transaction for issuing commands; only an owning lease disposes the
 * connection.
 */
using Microsoft.Data.Sqlite;

namespace ZennoZo.Infrastructure.Sqlite;

public sealed class SqliteLease(SqliteConnection connection, SqliteTransaction transaction, bool owned) : IAsyncDisposable
{
    private readonly bool owned = owned;

    public SqliteConnection Connection { get; } = connection;

    public SqliteTransaction Transaction { get; } = transaction;

    public SqliteCommand Command(string sql)
    {
        var command = Connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = Transaction;
        return command;
    }

    /// <summary>
    /// The borrowed lease shares this connection and transaction, and disposing it leaves them
    /// open.
    /// </summary>
    internal SqliteLease Borrow() => new(Connection, Transaction, false);

    public ValueTask DisposeAsync() => owned ? Connection.DisposeAsync() : ValueTask.CompletedTask;
}
