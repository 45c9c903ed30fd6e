using IxraLin.Domain;
using IxraLin.Services.Core;

namespace IxraLin.Tests;

public class CoreTests
{
    [Fact]
    public async Task Setup_then_login_gives_the_administrator_every_permission()
    {
        using var mill = await Mill.StartAsync();
        Assert.Equal("Administrator", mill.Session.FullName);
        Assert.All(SetupService.AllPermissions, p => Assert.True(mill.Session.Has(p)));
        Assert.Same(mill.Session, mill.Get<UserSession>().Require());
    }

    [Fact]
    public async Task A_wrong_password_or_unknown_user_is_refused()
    {
        using var mill = await Mill.StartAsync();
        var auth = mill.Get<AuthService>();
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("admin", "wrong")).Outcome);
        Assert.Equal(LoginOutcome.InvalidCredentials, (await auth.LoginAsync("nobody", "secret123")).Outcome);
    }
}
