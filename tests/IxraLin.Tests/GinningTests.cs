/*
 * Drives GinningService from sysalor lots in godowns to ginning batches and their output lots. It
 * covers the settings that shape bale numbers, which lots can go in, the yield percentages, edits
 * guarded by RowVersion, listing, and cancelling. The job work and bale services appear only where
 * a batch has to be tied to an owner or to a pressing. Each test starts its own Mill, buys or
 * receives sysalor, and then gins it.
 */
using IxraLin.Domain;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;

namespace IxraLin.Tests;

public class GinningTests
{
    private static GinningInput Input(IReadOnlyList<GinningInputLine> inputs, params GinningOutputLine[] outputs) =>
        new(0, 0, null, null, "Ravi", 9m, null, inputs, outputs);

    [Fact]
    public async Task Settings_start_at_the_defaults_are_saved_and_preview_the_bale_number()
    {
        using var mill = await Mill.StartAsync();
        var svc = mill.Get<GinningSettingsService>();
        var read = await svc.GetAsync(mill.Session);
        // A company with nothing saved reads back as the default GinningSettings record.
        Assert.Equal(new GinningSettings(), read);
        await svc.SaveAsync(mill.Session, read with { MoistureMode = "RATE", BaleNumbering = "MANUAL", BalePrefix = "ab1", BaleDigits = 4, CandyKg = 356m });
        read = await svc.GetAsync(mill.Session);
        // The prefix is saved in upper case, so "ab1" comes back as "AB1".
        Assert.Equal(("RATE", "MANUAL", "AB1", 4, 356m), (read.MoistureMode, read.BaleNumbering, read.BalePrefix, read.BaleDigits, read.CandyKg));
        // The bale number is the prefix, then "26" taken from season "2026-27", then a dash and
        // serial 7 padded to four digits.
        Assert.Equal("AB126-0007", read.FormatBaleNo("2026-27", 7));
        // With no prefix and an empty season, the result is only the serial padded to seven
        // digits.
        Assert.Equal("0012345", (read with { BalePrefix = "", BaleDigits = 7 }).FormatBaleNo("", 12345));
        // Nine digits is refused, with a message about digits.
        var bad = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, read with { BaleDigits = 9 }));
        Assert.Contains("digits", bad.Message);
    }

    [Fact]
    public async Task Output_items_are_the_five_ginning_products()
    {
        using var mill = await Mill.StartAsync();
        var items = await mill.Get<GinningService>().OutputItemsAsync(mill.Session);
        // The five categories come back in this fixed order, with lint first.
        Assert.Equal(["LINT", "COTTON_SEED", "WASTE", "SHORT_FIBRE", "DROPPINGS"], items.Select(i => i.Category));
        Assert.Equal(await mill.ItemAsync("Cotton lint"), items[0].Id);
    }

    [Fact]
    public async Task Available_lots_keep_own_and_job_work_owners_apart()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        var party = await mill.PartyAsync("Ramu Traders", "JOBWORK");
        await mill.Get<JobWorkService>().SaveReceiptAsync(mill.Session,
            new JobReceiptInput(0, 0, party, null, "AP21X1", g, await mill.ItemAsync("Sysalor"), null, 40, 2000m, 8m, null));
        var lots = await mill.Get<GinningService>().AvailableLotsAsync(mill.Session);
        // Job work lots are listed before own lots, and each lot keeps its owner text apart.
        Assert.Equal([("JOBWORK", "Job work · Ramu Traders", 2000m), ("OWN", "Own", 1000m)], lots.Select(l => (l.OwnerKind, l.OwnerText, l.Kg)));
        // The receipt's 8 % moisture is reported as 800 basis points, and its 40 bags stay on the
        // lot.
        Assert.Equal((800, 40), (lots[0].MoistureBp, lots[0].Bags));
        // One batch gins one owner's sysalor.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => mill.Get<GinningService>().SaveAsync(mill.Session,
            Input(lots.Select(l => new GinningInputLine(l.BatchId, g, 500m, 0)).ToList(), new GinningOutputLine(lots[0].ItemId, g, 1m, 0))));
        Assert.Contains("another owner", ex.Message);
    }

    [Fact]
    public async Task A_batch_takes_down_its_lots_and_makes_output_lots_with_the_yields()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        await mill.PurchaseAsync(g, 600m);
        var lots = await mill.SysalorLotsAsync();
        var svc = mill.Get<GinningService>();
        var b = await svc.SaveAsync(mill.Session, Input([new(lots[0].BatchId, g, 1000m, 0), new(lots[1].BatchId, g, 500m, 0)],
            new(await mill.ItemAsync("Cotton lint"), g, 510m, 0), new(await mill.ItemAsync("Cotton seed"), g, 930m, 40),
            new(await mill.ItemAsync("Cotton waste"), g, 15m, 0)));
        Assert.Matches(@"^GB/\d\d-\d\d/00001$", b.BatchNo);
        // The batch takes 1000 + 500 = 1500 kg and gives 510 + 930 + 15 = 1455 kg. That makes lint
        // 510/1500 = 34 %, seed 930/1500 = 62 %, and loss 45/1500 = 3 %.
        Assert.Equal((1500m, 1455m, 34m, 62m, 3m, 900), (b.InputKg, b.OutputKg, b.LintPercent, b.SeedPercent, b.LossPercent, b.MoistureBp));
        // Output lots are numbered batch number, dash, 1-based line position.
        Assert.Equal([$"{b.BatchNo}-1", $"{b.BatchNo}-2", $"{b.BatchNo}-3"], b.Outputs.Select(o => o.LotNo));
        // The fully used 1000 kg lot drops out, and 600 − 500 = 100 kg remains on the second lot.
        Assert.Equal(100m, (await mill.SysalorLotsAsync()).Single().Kg);
        var lint = (await mill.Get<BaleService>().AvailableLintAsync(mill.Session)).Single();
        // The lint output lot becomes available lint, and its LotId is used as the BatchId.
        Assert.Equal((b.Outputs[0].LotId, 510m, "Own"), (lint.BatchId, lint.Kg, lint.OwnerText));
    }

    [Fact]
    public async Task An_edited_batch_replaces_its_lines_and_a_stale_copy_is_refused()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        var b = await mill.GinAsync(await mill.SysalorLotsAsync(), 340m, 620m);
        var svc = mill.Get<GinningService>();
        // The batch's own sysalor is offered again while it is edited.
        var lot = (await svc.AvailableLotsAsync(mill.Session, b.Id)).Single();
        // Passing the batch's own id adds back what it took, so all 1000 kg is offered even though
        // 1000 kg is already in use.
        Assert.Equal(1000m, lot.Kg);
        var edit = Input([new(lot.BatchId, g, 800m, 0)], new GinningOutputLine(await mill.ItemAsync("Cotton lint"), g, 280m, 0)) with { Id = b.Id, RowVersion = b.RowVersion };
        var e = await svc.SaveAsync(mill.Session, edit);
        // An edit keeps the batch number and raises RowVersion by one. Lint is 280/800 = 35 %.
        Assert.Equal((b.BatchNo, 800m, 35m, b.RowVersion + 1), (e.BatchNo, e.InputKg, e.LintPercent, e.RowVersion));
        // The edited batch takes 800 kg in place of 1000 kg, so 200 kg is left.
        Assert.Equal(200m, (await mill.SysalorLotsAsync()).Single().Kg);
        // Sending the same edit again carries the old RowVersion and is refused.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, edit));
        Assert.Contains("changed by someone else", ex.Message);
    }

    [Fact]
    public async Task Batches_of_a_period_are_listed()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        var b = await mill.GinAsync(await mill.SysalorLotsAsync(), 340m, 620m);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A range from yesterday to today takes in the batch dated today.
        var list = await mill.Get<GinningService>().ListAsync(mill.Session, today.AddDays(-1), today);
        Assert.Equal([(b.Id, "Own", 340m)], list.Select(x => (x.Id, x.OwnerText, x.OutputOf("LINT"))));
        // A range that starts tomorrow finds nothing.
        Assert.Empty(await mill.Get<GinningService>().ListAsync(mill.Session, today.AddDays(1), today.AddDays(2)));
    }

    [Fact]
    public async Task A_cancelled_batch_gives_the_sysalor_back_and_takes_its_outputs()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        var b = await mill.GinAsync(await mill.SysalorLotsAsync(), 340m, 620m);
        var svc = mill.Get<GinningService>();
        // A reason made only of whitespace counts as blank and is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(mill.Session, b.Id, " "));
        await svc.CancelAsync(mill.Session, b.Id, "wrong lot");
        // Cancelling gives the full 1000 kg back to the sysalor lot and removes the lint output
        // from availability.
        Assert.Equal(1000m, (await mill.SysalorLotsAsync()).Single().Kg);
        Assert.Empty(await mill.Get<BaleService>().AvailableLintAsync(mill.Session));
        var c = (await svc.GetAsync(mill.Session, b.Id))!;
        // The cancelled batch keeps its two output lines, lint and seed.
        Assert.Equal(("CANCELLED", "wrong lot", 2), (c.Status, c.CancelReason, c.Outputs.Count));
        // Cancelling a second time is refused.
        var again = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(mill.Session, b.Id, "again"));
        Assert.Contains("already cancelled", again.Message);
    }

    [Fact]
    public async Task A_batch_cannot_take_more_than_a_lot_holds_nor_give_more_than_it_takes()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        var lot = (await mill.SysalorLotsAsync()).Single();
        var svc = mill.Get<GinningService>();
        var lint = await mill.ItemAsync("Cotton lint");
        // Taking 1000.5 kg from a lot that holds 1000 kg is refused, and the message shows the kg
        // the lot holds.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, Input([new(lot.BatchId, g, 1000.5m, 0)], new GinningOutputLine(lint, g, 300m, 0))));
        Assert.Contains("has only 1000 kg", ex.Message);
        // Output of 501 kg from 500 kg of input is refused.
        ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, Input([new(lot.BatchId, g, 500m, 0)], new GinningOutputLine(lint, g, 501m, 0))));
        Assert.Contains("more than the sysalor ginned", ex.Message);
        // A used output lot keeps its batch from being cancelled.
        var b = await mill.GinAsync([lot], 340m, 620m);
        await mill.PressAsync(b, 2);
        ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(mill.Session, b.Id, "x"));
        // The message names the BP pressing that used the lint.
        Assert.Contains("already been used in BP/", ex.Message);
    }
}
