/*
 * Runs a Windows-service HTTP server that answers client PCs over a single RPC endpoint, or
 * installs or removes that service. Startup resolves the paths, handles install and uninstall,
 * loads the config and sets up logging. It then exits unless the PC is in Server mode and the data
 * folder exists. It registers services, migrates the database, ensures master defaults and syncs
 * accounts before mapping /hello and /rpc and running. DailyBackup polls in the background, and
 * ServiceSetup drives sc.exe and netsh.
 */
using IxraLin.Data;
using IxraLin.Data.Migrations;
using IxraLin.Domain;
using IxraLin.Hardware;
using IxraLin.Services;
using IxraLin.Services.Accounts;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Licensing;
using IxraLin.Services.Masters;
using IxraLin.Services.Remote;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

// The value after --programdata overrides the default paths. If the flag is the last argument it
// has no value, so the defaults are used. The installed service is started with this flag.
var programDataArg = Array.IndexOf(args, "--programdata");
var paths = programDataArg >= 0 && programDataArg + 1 < args.Length
    ? new AppPaths(args[programDataArg + 1])
    : new AppPaths();
Directory.CreateDirectory(paths.BootstrapLogFolder);

// Install and uninstall are recognised only as the first argument. They return the exit code of
// the last command run, before any config check or logging setup.
if (args.Length > 0 && args[0] is "install" or "uninstall")
    return ServiceSetup.Run(args[0], paths);

var config = AppConfig.TryLoad(paths);
// A missing (or, in Client mode, empty) data folder logs to the bootstrap folder: the file sink
// creates its folder, so logging into <DataRoot>/Logs would create the missing data folder and the
// next start would put a new empty database in it.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .WriteTo.File(Path.Combine(config is null || !Directory.Exists(config.DataRoot) ? paths.BootstrapLogFolder : AppPaths.LogsFolder(config.DataRoot), "DalroVia-.log"),
        rollingInterval: RollingInterval.Day, retainedFileCountLimit: 60, fileSizeLimitBytes: 1024 * 1024 * 1024,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

try
{
    // A missing config or a non-Server mode exits with code 1.
    if (config is null || config.DeploymentMode != DeploymentMode.Server)
    {
        Log.Fatal("This PC is not set up as a IxraLin server (config {File}). Choose Server mode in IxraLin first.", paths.ConfigFile);
        return 1;
    }
    if (!Directory.Exists(config.DataRoot))
    {
        Log.Fatal("Data folder {Folder} is not available", config.DataRoot);
        return 1;
    }

    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = AppContext.BaseDirectory,
    });
    builder.Host.UseWindowsService(o => o.ServiceName = "DalroVia")
        .UseSerilog();
    builder.WebHost.ConfigureKestrel(k =>
    {
        k.ListenAnyIP(config.ServerPort);
        // The limit is 20 × 1024 × 1024 = 20,971,520 bytes, which also caps what /rpc copies into
        // memory per request.
        k.Limits.MaxRequestBodySize = 20 * 1024 * 1024;
    });

    builder.Services.AddIxraLinLocal(paths, config, new WmiFingerprintProvider());
    builder.Services.AddSingleton<SessionStore>();
    builder.Services.AddSingleton<RpcDispatcher>();
    builder.Services.AddSingleton(new RpcCrypto(ServerKey.LoadOrCreate(paths)));
    builder.Services.AddSingleton<RpcEndpoint>();
    builder.Services.AddHostedService<DailyBackup>();

    var app = builder.Build();
    // Migrations run first so the later steps see the current schema. A failed migration or
    // defaults step reaches the outer catch and exits with 1, while a failed accounts sync is only
    // logged and startup continues.
    await new MigrationRunner(app.Services.GetRequiredService<SqliteConnectionFactory>()).MigrateAsync();
    await app.Services.GetRequiredService<MasterDefaultsService>().EnsureForAllCompaniesAsync();
    try { await app.Services.GetRequiredService<AccountsService>().SyncAsync(); }
    catch (Exception ex) { Log.Error(ex, "Accounts sync failed"); }

    // This keeps three version parts (for example 1.4.2) and falls back to an empty string when
    // the assembly has no version.
    var version = typeof(RpcEndpoint).Assembly.GetName().Version?.ToString(3) ?? "";
    app.MapGet("/hello", () => Results.Json(new { product = "IxraLin", version, Environment.MachineName }));
    app.MapPost("/rpc", async (HttpRequest request, RpcEndpoint endpoint) =>
    {
        using var ms = new MemoryStream();
        await request.Body.CopyToAsync(ms);
        var response = await endpoint.HandleAsync(ms.ToArray());
        // The endpoint signals refusal with null, which becomes 403. Any other result is returned
        // as raw bytes.
        return response is null ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : Results.Bytes(response, "application/octet-stream");
    });

    Log.Information("IxraLin Server {Version} listening on port {Port}, data {Folder}", version, config.ServerPort, config.DataRoot);
    await app.RunAsync();
    return 0;
}
catch (Exception ex)
{
    Log.Fatal(ex, "IxraLin Server stopped");
    return 1;
}
finally
{
    Log.CloseAndFlush();
}

/// <summary>Daily backup to the data folder's Backups subfolder.</summary>
sealed class DailyBackup(IxraLin.Services.Core.BackupService backup, AppConfig config) : BackgroundService
{
    /// <summary>
    /// Polls every 30 minutes and backs up only when the newest file in the backups folder is older
    /// than 20 hours.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var folder = AppPaths.BackupsFolder(config.DataRoot);
                // With no folder, or an empty one (DefaultIfEmpty gives DateTime.MinValue), the
                // age is huge, so a backup runs at once.
                var last = Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max() : DateTime.MinValue;
                // For example, a backup at 02:00 makes the first poll after 22:00 the same day run
                // the next one.
                if (DateTime.UtcNow - last > TimeSpan.FromHours(20))
                {
                    var result = await backup.BackupAsync(folder, "daily", 30);
                    Log.Information("Daily backup: {Success} {Message}", result.Success, result.Message);
                }
            }
            catch (Exception ex) { Log.Error(ex, "Daily backup failed"); }
            // Cancellation is swallowed here so the loop ends through its own condition rather
            // than by throwing.
            try { await Task.Delay(TimeSpan.FromMinutes(30), stop); } catch (TaskCanceledException) { }
        }
    }
}

/// <summary>Installs or removes the Windows service together with its scoped firewall rule.</summary>
static class ServiceSetup
{
    const string ServiceName = "DalroVia", FirewallRule = "IxraLin Server";

    public static int Run(string action, AppPaths paths)
    {
        var exe = Environment.ProcessPath!;
        // The firewall rule uses the configured port, or 47610 without a config.
        var port = AppConfig.TryLoad(paths)?.ServerPort ?? 47610;
        if (action == "install")
        {
            // The service is given this folder, so it reads the config the port came from.
            Exec("sc.exe", $"create {ServiceName} binPath= \"\\\"{exe}\\\" --programdata \\\"{paths.ProgramDataRoot}\\\"\" start= delayed-auto DisplayName= \"IxraLin Server\"");
            Exec("sc.exe", $"description {ServiceName} \"Answers IxraLin client PCs on the mill network. Brightfield Systems.\"");
            // Restarts after 5 s, 5 s, then 30 s, and resets the failure count after 86400 s (one
            // day).
            Exec("sc.exe", $"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/30000");
            // Deleting first keeps a reinstall from adding a second rule with the same name; a
            // failed delete is ignored.
            Exec("netsh", $"advfirewall firewall delete rule name=\"{FirewallRule}\"");
            Exec("netsh", $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow protocol=TCP localport={port} profile=private,domain");
            // Only the start command's exit code is returned; earlier exit codes are discarded.
            return Exec("sc.exe", $"start {ServiceName}");
        }
        // Any action other than install reaches this point, but Run is called only with uninstall.
        Exec("sc.exe", $"stop {ServiceName}");
        Exec("netsh", $"advfirewall firewall delete rule name=\"{FirewallRule}\"");
        return Exec("sc.exe", $"delete {ServiceName}");
    }

    static int Exec(string file, string arguments)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a full output pipe cannot block the
        // child. Standard error is not redirected.
        Console.WriteLine(p.StandardOutput.ReadToEnd().Trim());
        p.WaitForExit();
        return p.ExitCode;
    }
}
