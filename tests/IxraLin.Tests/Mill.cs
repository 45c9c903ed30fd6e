/*
 * Builds the program's full local service graph for each test, in its own temporary folder. The
 * constructor registers the services with a fixed machine fingerprint and, when licensed, a guard
 * that allows postings. StartAsync then migrates the database, runs first-time setup and logs in
 * the admin, keeping the session for later calls. Dispose releases the provider and the pooled
 * SQLite connections before removing the folder.
 */
using IxraLin.Data;
using IxraLin.Data.Migrations;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.Tests;

/// <summary>The services as the program joins them, on a new data folder: migrated, set up, logged in.</summary>
public sealed class Mill : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps tests from sharing a data folder.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ixralin-test-" + Guid.NewGuid().ToString("N"));
    public readonly ServiceProvider Services;
    public SessionInfo Session = null!;

    private Mill(bool licensed)
    {
        var config = new AppConfig { DeploymentMode = DeploymentMode.Standalone, DataRoot = Path.Combine(Root, "data") };
        AppPaths.EnsureDataFolders(config.DataRoot);
        var services = new ServiceCollection().AddIxraLinLocal(new AppPaths(Root), config, new TestFingerprint());
        // The test's own guard stands in front of the licence, so postings can be tried here.
        if (licensed) services.AddSingleton<ILicenseGuard, OpenGuard>();
        Services = services.BuildServiceProvider();
    }

    public static async Task<Mill> StartAsync(bool licensed = true)
    {
        var mill = new Mill(licensed);
        // Setup and login work on the migrated schema, so migration runs first.
        await new MigrationRunner(mill.Get<SqliteConnectionFactory>()).MigrateAsync();
        await mill.Get<SetupService>().SetupAsync(new SetupInput("Sri Lakshmi Cotton Mills", "Adoni", "9000000000", "36ABCDE1234F1Z5", "36",
            "Main", "admin", "Administrator", "secret123"));
        mill.Session = (await mill.Get<AuthService>().LoginAsync("admin", "secret123")).Session!;
        return mill;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private sealed class OpenGuard : ILicenseGuard
    {
        public void EnsureTransactionsAllowed() { }
        public int MaxWeighbridges => 1;
    }

    private sealed class TestFingerprint : IMachineFingerprintProvider
    {
        public MachineFingerprint GetFingerprint() => new("TEST");
    }
}
