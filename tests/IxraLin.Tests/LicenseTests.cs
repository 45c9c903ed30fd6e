using IxraLin.Domain;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Licensing;
using IxraLin.Services.Purchase;

namespace IxraLin.Tests;

public class LicenseTests
{
    [Fact]
    public async Task With_no_licence_the_program_is_read_only_and_a_bill_is_refused()
    {
        using var mill = await Mill.StartAsync(licensed: false);
        var check = mill.Get<LicenseService>().Check();
        Assert.Equal(LicenseStatus.NotActivated, check.Status);
        Assert.False(check.AllowsTransactions);
        var godown = await mill.GodownAsync("G1");
        var supplier = await mill.PartyAsync("Ramaiah", "FARMER");
        var bill = new SysalorPurchaseInput(0, 0, null, supplier, null, godown, await mill.ItemAsync("Sysalor"), null, null, 10, 1000m, 1m, 8m, 7000m, 0m);
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => mill.Get<SysalorPurchaseService>().SaveAsync(mill.Session, bill));
        Assert.Equal(check.Message, ex.Message);
    }

    [Fact]
    public async Task A_licence_file_that_does_not_verify_is_invalid_and_not_kept()
    {
        using var mill = await Mill.StartAsync(licensed: false);
        var forged = """{"Payload":"eyJQcm9kdWN0IjoiSXhyYUxpbiJ9","Signature":"AAAA"}""";
        File.WriteAllText(mill.Get<AppPaths>().LicenseFile, forged);
        var service = mill.Get<LicenseService>();
        Assert.Equal(LicenseStatus.Invalid, service.Check().Status);
        Assert.False(service.Check().AllowsTransactions);
        File.Delete(mill.Get<AppPaths>().LicenseFile);
        Assert.Equal(LicenseStatus.Invalid, service.Install(forged).Status);
        Assert.False(File.Exists(mill.Get<AppPaths>().LicenseFile));
    }
}
