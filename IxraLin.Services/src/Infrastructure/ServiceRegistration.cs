/*
 * Registers the local-SQLite build's services as singletons: paths, config, clock, the database
 * connection factory, licensing and access checks, support services, the shared user session and
 * each remote-callable service. RemoteServices both names what crosses the remote boundary and
 * drives the bulk registration. The licence service is registered on its own so that one instance
 * serves as both itself and the licence guard.
 */
using IxraLin.Data;
using IxraLin.Services.Core;
using IxraLin.Services.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.Services.Infrastructure;

/// <summary>DI wiring for the local-SQLite build.</summary>
public static class ServiceRegistration
{
    /// <summary>Services that travel over the remote-service boundary — the subset callable in Client mode.</summary>
    public static readonly IReadOnlyList<Type> RemoteServices =
    [
        typeof(Core.AuthService), typeof(Core.CompanyService), typeof(Core.UserAdminService), typeof(Core.SetupService),
        typeof(Core.ActivityLogService), typeof(Core.SettingsService), typeof(Masters.MasterService), typeof(Weighing.WeighbridgeAdminService),
        typeof(Weighing.GateWeighmentService), typeof(Weighing.CameraAdminService), typeof(Weighing.PrintProfileService), typeof(Purchase.SysalorPurchaseService), typeof(Ginning.GinningService),
        typeof(Ginning.BaleService), typeof(JobWork.JobWorkService),
        typeof(Agency.AgencyService), typeof(Stock.StockService), typeof(Sales.SalesService),
        typeof(Accounts.AccountsService), typeof(Ginning.GinningSettingsService), typeof(Reports.ReportService), typeof(Reports.DashboardService), typeof(Core.FileStoreService), typeof(Core.SystemInfoService),
        typeof(LicenseService)
    ];

    public static IServiceCollection AddIxraLinLocal(this IServiceCollection s, AppPaths paths, AppConfig config,
        IMachineFingerprintProvider fingerprints)
    {
        s.AddSingleton(paths);
        s.AddSingleton(config);
        s.AddSingleton<IClock, SystemClock>();
        // The database path is fixed from config.DataRoot when this runs, so a changed data root
        // needs a new container.
        s.AddSingleton(new SqliteConnectionFactory(AppPaths.DatabaseFile(config.DataRoot)));
        s.AddSingleton<IMachineFingerprintProvider>(fingerprints);
        s.AddSingleton(sp => new LicenseService(paths, fingerprints, sp.GetRequiredService<IClock>()));
        // Resolves the same LicenseService singleton, so the guard and the service share one
        // instance and its state.
        s.AddSingleton<ILicenseGuard>(sp => sp.GetRequiredService<LicenseService>());
        s.AddSingleton(sp => new ServiceAccessService(fingerprints, sp.GetRequiredService<IClock>()));
        s.AddSingleton<AuditService>();
        s.AddSingleton<NumberingService>();
        s.AddSingleton<BackupService>();
        s.AddSingleton<Masters.MasterDefaultsService>();
        // Mutable per-client-session state every authenticated service reads.
        s.AddSingleton<UserSession>();
        // LicenseService is excluded because it already has a factory registration above, and a
        // second registration would be the one resolved.
        foreach (var t in RemoteServices.Where(t => t != typeof(LicenseService))) s.AddSingleton(t);
        return s;
    }
}
