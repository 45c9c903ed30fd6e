using System.IO;
using System.Windows;
using IxraLin.Data;
using IxraLin.Data.Migrations;
using IxraLin.Domain;
using IxraLin.Hardware;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Masters;
using IxraLin.Services.Remote;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace IxraLin.App;

public partial class App : Application
{
    /// <summary>The container every page and printer resolves its services from; built once at start.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var paths = new AppPaths();
        // A config that does not load means this PC has not been set up yet.
        var config = AppConfig.TryLoad(paths);
        FirstRunWindow? firstRun = null;
        if (config is null)
        {
            firstRun = new FirstRunWindow();
            if (firstRun.ShowDialog() != true) { Shutdown(); return; }
            config = firstRun.Config;
        }
        var local = config.DeploymentMode != DeploymentMode.Client;

        // A client has no data folder of its own, so it logs beside its config, as the server does
        // before a config exists.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(local ? AppPaths.LogsFolder(config.DataRoot) : paths.BootstrapLogFolder, "IxraLin-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 60)
            .CreateLogger();

        try
        {
            // A new data folder is made here; one on a share that is not reachable stops the start.
            if (local) AppPaths.EnsureDataFolders(config.DataRoot);
            var services = new ServiceCollection();
            if (local) services.AddIxraLinLocal(paths, config, new WmiFingerprintProvider());
            else services.AddIxraLinClient(paths, config, config.PairingCode ?? "");
            Services = services.BuildServiceProvider();

            if (local)
            {
                // The same start as the server's: the schema first, then the first company on a new
                // data folder, then the defaults and accounts every company needs.
                await new MigrationRunner(Services.GetRequiredService<SqliteConnectionFactory>()).MigrateAsync();
                var setup = Services.GetRequiredService<SetupService>();
                if (firstRun?.Setup is { } first && await setup.NeedsSetupAsync()) await setup.SetupAsync(first);
                await Services.GetRequiredService<MasterDefaultsService>().EnsureForAllCompaniesAsync();
                try { await Services.GetRequiredService<AccountsService>().SyncAsync(); }
                catch (Exception ex) { Log.Error(ex, "Accounts sync failed"); }
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "IxraLin could not start");
            MessageBox.Show(ex.Message, "IxraLin could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (new LoginWindow().ShowDialog() != true) { Shutdown(); return; }
        // Saved only after the first login, so a set-up or pairing (a mistyped server or code) that never
        // reached a login is asked again at the next start.
        firstRun?.Config.Save(paths);
        // Pages read the session as they are made, so the main window comes only after login.
        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
