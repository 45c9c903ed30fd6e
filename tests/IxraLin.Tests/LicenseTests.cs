/*
 * Checks the licence gate from the outside. A mill started without the open guard has no licence,
 * so its check reports NotActivated and a purchase fails with that same message. A licence file
 * whose signature does not verify reads as Invalid and, when installed, is not written to disk.
 */
using IxraLin.Domain;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Licensing;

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
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => mill.PurchaseAsync(godown, 1000m));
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
        // Removing the file first lets the last assertion show that Install itself wrote nothing.
        File.Delete(mill.Get<AppPaths>().LicenseFile);
        Assert.Equal(LicenseStatus.Invalid, service.Install(forged).Status);
        Assert.False(File.Exists(mill.Get<AppPaths>().LicenseFile));
    }
}
