using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;

namespace IxraLin.Data.Migrations;

/// <summary>
/// Brings the database to the newest schema. The scripts are the embedded NNN_name.sql files; the
/// leading number is the version, and schema_version records each one applied.
/// </summary>
public sealed class MigrationRunner(SqliteConnectionFactory db)
{
    private static readonly IReadOnlyList<(int Version, string Resource)> Scripts =
        typeof(MigrationRunner).Assembly.GetManifestResourceNames()
            .Select(n => (Match: Regex.Match(n, @"(\d+)_[^.]*\.sql$"), Name: n))
            .Where(x => x.Match.Success)
            .Select(x => (int.Parse(x.Match.Groups[1].Value), x.Name))
            .OrderBy(x => x.Item1)
            .ToList();

    /// <summary>The version the embedded scripts lead to.</summary>
    public static int LatestVersion => Scripts.Count == 0 ? 0 : Scripts[^1].Version;

    /// <summary>The version recorded in the database; 0 when it was never migrated.</summary>
    public async Task<int> VersionAsync()
    {
        await using var c = await db.OpenAsync();
        return await VersionAsync(c, null);
    }

    public async Task MigrateAsync()
    {
        await using var c = await db.OpenAsync();
        // A current database is left alone: no write transaction, no change.
        if (await VersionAsync(c, null) >= LatestVersion) return;

        // IMMEDIATE takes the write lock first, so a second process starting at the same time
        // waits and then sees the version this one recorded, instead of applying a script twice.
        await using var tx = c.BeginTransaction(deferred: false);
        await c.ExecuteAsync("CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL, applied_at_utc TEXT NOT NULL)", transaction: tx);
        var current = await VersionAsync(c, tx);
        foreach (var (version, resource) in Scripts.Where(s => s.Version > current))
        {
            await c.ExecuteAsync(await ReadAsync(resource), transaction: tx);
            await c.ExecuteAsync("INSERT INTO schema_version (version, applied_at_utc) VALUES (@version, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))",
                new { version }, tx);
        }
        // All scripts commit together, so a failing one leaves the database at its old version.
        await tx.CommitAsync();
    }

    private static async Task<int> VersionAsync(SqliteConnection c, SqliteTransaction? tx)
    {
        var exists = await c.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'schema_version'", transaction: tx);
        return exists == 0 ? 0 : await c.ExecuteScalarAsync<int?>("SELECT MAX(version) FROM schema_version", transaction: tx) ?? 0;
    }

    private static async Task<string> ReadAsync(string resource)
    {
        await using var s = typeof(MigrationRunner).Assembly.GetManifestResourceStream(resource)!;
        using var r = new StreamReader(s);
        return await r.ReadToEndAsync();
    }
}
