/*
 * Checks the shared core services. The seeded administrator logs in and holds every permission,
 * while wrong credentials and missing permissions are refused. The printers read the seeded
 * company. Numbers drawn from one series come out in sequence.
 */
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;

namespace IxraLin.Tests;

public class CoreTests
{
    [Fact]
    public async Task Setup_then_login_gives_the_administrator_every_permission()
    {
        using var mill = await Mill.StartAsync();
        Assert.Equal("Administrator", mill.Session.FullName);
        // SetupService.AllPermissions is the full list, and the seeded session must pass Has for
        // each entry.
        Assert.All(SetupService.AllPermissions, p => Assert.True(mill.Session.Has(p)));
        // Require hands back the same session object the mill holds, not a copy of it.
        Assert.Same(mill.Session, mill.Get<UserSession>().Require());
    }

    [Fact]
    public async Task A_wrong_password_or_unknown_user_is_refused()
    {
        using var mill = await Mill.StartAsync();
        var auth = mill.Get<AuthService>();
        // A wrong password and an unknown user give the same outcome, so the two cannot be told
        // apart.
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("admin", "wrong")).Outcome);
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("nobody", "secret123")).Outcome);
    }

    [Fact]
    public async Task A_user_without_the_permission_is_refused()
    {
        using var mill = await Mill.StartAsync();
        // The copy of the session keeps everything except its rights, which are cut down to
        // viewing ginning.
        var clerk = mill.Session with { Permissions = ["GINNING.VIEW"] };
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => mill.Get<GinningSettingsService>().SaveAsync(clerk, new GinningSettings()));
        Assert.Contains("permission", ex.Message);
    }

    [Fact]
    public async Task The_printers_read_the_company()
    {
        using var mill = await Mill.StartAsync();
        var company = await mill.Get<CompanyService>().GetCompanyAsync(mill.Session.CompanyId);
        Assert.Equal("Sri Lakshmi Cotton Mills", company.Name);
        Assert.Equal("36ABCDE1234F1Z5", company.Gstin);
    }

    [Fact]
    public async Task Numbers_drawn_in_a_row_from_one_series_follow_each_other()
    {
        using var mill = await Mill.StartAsync();
        await using var uow = await UnitOfWork.BeginAsync(mill.Get<SqliteConnectionFactory>());
        var (fyId, label) = await DocHelpers.FyForAsync(uow.Connection, uow.Transaction, mill.Session.CompanyId, new DateOnly(2026, 12, 13));
        var numbering = mill.Get<NumberingService>();
        await numbering.EnsureSeriesAsync(uow, mill.Session.BranchId, fyId, "SALES", $"SI/{label}/");
        // Ensuring the series a second time neither duplicates it nor restarts its counter.
        await numbering.EnsureSeriesAsync(uow, mill.Session.BranchId, fyId, "SALES", $"SI/{label}/");
        Assert.Equal("SI/26-27/00001", await numbering.NextAsync(uow, mill.Session.BranchId, fyId, "SALES"));
        // Each NextAsync advances the counter by one, and the serial is padded to five digits.
        Assert.Equal("SI/26-27/00002", await numbering.NextAsync(uow, mill.Session.BranchId, fyId, "SALES"));
    }
}
