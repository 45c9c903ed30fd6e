using Microsoft.Data.Sqlite;

namespace IxraLin.Data;

/// <summary>Opens connections to the one SQLite database file.</summary>
public sealed class SqliteConnectionFactory(string databaseFile)
{
    public string DatabaseFile { get; } = databaseFile;

    public async Task<SqliteConnection> OpenAsync()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabaseFile, Pooling = false }.ToString());
        await c.OpenAsync();
        // WAL lets readers go on while one writer works; the busy timeout makes a second writer wait
        // for the first instead of failing at once.
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON;";
        await cmd.ExecuteNonQueryAsync();
        return c;
    }
}

/// <summary>One connection and one write transaction; rolled back on dispose unless committed.</summary>
public sealed class UnitOfWork : IAsyncDisposable
{
    private bool _done;

    private UnitOfWork(SqliteConnection connection, SqliteTransaction transaction)
    {
        Connection = connection;
        Transaction = transaction;
    }

    public SqliteConnection Connection { get; }
    public SqliteTransaction Transaction { get; }

    public static async Task<UnitOfWork> BeginAsync(SqliteConnectionFactory factory, CancellationToken ct = default)
    {
        var c = await factory.OpenAsync();
        // IMMEDIATE takes the write lock at the start, so two writers queue on the busy timeout
        // rather than one failing when it first writes.
        var tx = c.BeginTransaction(deferred: false);
        return new UnitOfWork(c, tx);
    }

    public async Task CommitAsync(CancellationToken ct = default)
    {
        await Transaction.CommitAsync(ct);
        _done = true;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_done) { try { await Transaction.RollbackAsync(); } catch (InvalidOperationException) { } }
        _done = true;
        await Transaction.DisposeAsync();
        await Connection.DisposeAsync();
    }
}
