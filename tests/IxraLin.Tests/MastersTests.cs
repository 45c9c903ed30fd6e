using IxraLin.Domain;
using IxraLin.Services.Masters;

namespace IxraLin.Tests;

/// <summary>
/// The Masters page's jobs through MasterService as the page calls it. Its edits are also how AgencyTests gives an
/// agency its billing party and SalesTests gives lint its HSN and GST and a customer another state.
/// </summary>
public class MastersTests
{
    [Fact]
    public async Task Entries_are_listed_corrected_checked_deactivated_and_reactivated()
    {
        using var mill = await Mill.StartAsync();
        var (ms, s) = (mill.Get<MasterService>(), mill.Session);
        async Task<string> Refused(Func<Task> save) => (await Assert.ThrowsAsync<BusinessRuleException>(save)).Message;

        // The grid shows a choice's label, a lookup's name and kg; the form shows % and the picks.
        var sysalor = await mill.ItemAsync("Sysalor");
        Assert.Equal(["I00001", "Sysalor", "Sysalor (raw cotton)", "Quintal", null, null], (await ms.ListAsync("items", s)).Single(r => r.Id == sysalor).Cells);
        await mill.MasterAsync("godowns", ("code", "G1"), ("name", "Main"), ("capacity_g", 2500.5m));
        Assert.Equal(["G1", "Main", null, "2500.5"], Assert.Single(await ms.ListAsync("godowns", s)).Cells);
        var broker = await mill.MasterAsync("parties", ("code", "B1"), ("name", "Babu"), ("roles", new[] { "BROKER" }), ("broker_commission_bp", 1.5m));
        var form = await ms.GetAsync("parties", broker, s);
        Assert.Equal((1.5m, "BROKER"), (form["broker_commission_bp"], Assert.Single((string[])form["roles"]!)));

        // Saved unchanged, an entry is no duplicate of itself; an edit replaces the picks.
        await ms.SaveAsync("parties", form, s);
        await mill.EditAsync("parties", broker, ("roles", new[] { "BROKER", "CUSTOMER" }), ("village", "Adoni"));
        Assert.Equal(["B1", "Babu", "Broker / Commission agent, Customer / Buyer", null, "Adoni"],
            (await ms.ListAsync("parties", s)).Single(r => r.Id == broker).Cells);

        // Another entry's code and an emptied required field are refused.
        var other = await mill.MasterAsync("parties", ("code", "F1"), ("name", "Ramu"), ("roles", new[] { "FARMER" }));
        Assert.Equal("Code 'B1' is already used.", await Refused(() => mill.EditAsync("parties", other, ("code", "B1"))));
        Assert.Equal("Party name is required.", await Refused(() => mill.EditAsync("parties", other, ("name", " "))));

        // A deactivated item leaves the active lookup and comes back when re-activated.
        await ms.SetActiveAsync("items", sysalor, false, s);
        Assert.Contains(await ms.LookupAsync("items", s), i => i.Id == sysalor && !i.IsActive);
        Assert.False((await ms.ListAsync("items", s)).Single(r => r.Id == sysalor).IsActive);
        await ms.SetActiveAsync("items", sysalor, true, s);
        Assert.Contains(await ms.LookupAsync("items", s), i => i.Id == sysalor && i.IsActive);
    }
}
