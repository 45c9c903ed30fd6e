/*
 * Drives BaleService through pressing loose lint into numbered bales, and through the opening,
 * transfer, re-weigh and cancel paths that follow. Each test starts its own Mill, and most of them
 * first call LintAsync so that one 500 kg lot of own lint is ready to press. The expected bale
 * numbers and season label are worked out from today's date, so the assertions hold in any year.
 * The tests also check which inputs are refused and the words of the refusal.
 */
using IxraLin.Domain;
using IxraLin.Services.Ginning;

namespace IxraLin.Tests;

public class BalesTests
{
    /// <summary>The seeded cotton season (October–September) of today, as bale numbers and the stock show it.</summary>
    private static readonly int Y = DateTime.Today.Month >= 10 ? DateTime.Today.Year : DateTime.Today.Year - 1;
    /// <summary>
    /// The season label is the start year followed by the next year's last two digits, padded to
    /// two places. For example, Y = 2025 gives "2025-26", and Y = 2099 gives "2099-00".
    /// </summary>
    private static readonly string Season = $"{Y}-{(Y + 1) % 100:00}";
    /// <summary>
    /// The auto bale number is KS, then the season's two-digit year, then the serial padded to six
    /// digits. For example, with Y = 2025, No(1) is "KS25-000001".
    /// </summary>
    private static string No(int serial) => $"KS{Y % 100:00}-{serial:000000}";

    /// <summary>A mill with 1000 kg of own sysalor ginned into 500 kg lint and 450 kg seed in godown G1.</summary>
    private static async Task<(Mill Mill, long Godown, GinningBatch Batch)> LintAsync()
    {
        // The mill is handed back undisposed, so each caller declares its own using on it.
        var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 1000m);
        // The 500 kg of lint is what the availability and pressing tests below expect as the
        // single own lot in G1.
        return (mill, g, await mill.GinAsync(await mill.SysalorLotsAsync(), 500m, 450m));
    }

    private static BalePressingInput Press(long godown, AvailableLintLot lot, params BaleLineInput[] bales) =>
        new(0, 0, null, null, "Suresh", godown, 28.5m, 4.2m, 29.27m, 2m, 8m, null, [new(lot.BatchId, lot.GodownId, lot.Kg)], bales);

    [Fact]
    public async Task Grades_are_the_lint_grades()
    {
        // No LintAsync is needed here, because grades come from the masters alone.
        using var mill = await Mill.StartAsync();
        var a = await mill.MasterAsync("grades", ("applies_to", "LINT"), ("name", "Shankar-6"));
        await mill.MasterAsync("grades", ("applies_to", "SYSALOR"), ("name", "FAQ"));
        // Only grades whose applies_to is LINT are offered for bales, so the SYSALOR grade is left
        // out.
        Assert.Equal([new BaleGrade(a, "Shankar-6")], await mill.Get<BaleService>().GradesAsync(mill.Session));
    }

    [Fact]
    public async Task Numbering_previews_the_next_auto_number_and_none_when_manual()
    {
        var (mill, _, batch) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        // The default settings number bales automatically, and the preview shows the first serial
        // of the season.
        Assert.Equal(new BaleNumberingInfo("AUTO", No(1), true), await svc.NumberingAsync(mill.Session));
        await mill.PressAsync(batch, 2);
        // Pressing two bales uses serials 1 and 2, so the preview moves on to 3. Taking the
        // preview earlier did not use up a number.
        Assert.Equal(No(3), (await svc.NumberingAsync(mill.Session)).NextNo);
        await mill.Get<GinningSettingsService>().SaveAsync(mill.Session, new GinningSettings(BaleNumbering: "MANUAL", LintQuality: false));
        // With manual numbering there is nothing to preview, so the number is null.
        Assert.Equal(new BaleNumberingInfo("MANUAL", null, false), await svc.NumberingAsync(mill.Session));
    }

    [Fact]
    public async Task Available_lint_is_the_loose_lint_left()
    {
        var (mill, g, batch) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        var lot = (await svc.AvailableLintAsync(mill.Session)).Single();
        Assert.Equal((batch.Outputs[0].LotNo, g, 500m, "Own"), (lot.BatchNo, lot.GodownId, lot.Kg, lot.OwnerText));
        // Pressing takes 300 kg of the 500 kg lot into bales of 150 kg and 148 kg. The loose lint
        // left is 500 − 300 = 200 kg, worked out from the lint taken and not from the 298 kg of
        // bales made.
        var p = await svc.SaveAsync(mill.Session, Press(g, lot with { Kg = 300m }, new("", 150m, null), new("", 148m, null)));
        Assert.Equal(200m, (await svc.AvailableLintAsync(mill.Session)).Single().Kg);
        // The pressing being edited sees its own lint again; bale lots are never loose lint.
        Assert.Equal(500m, (await svc.AvailableLintAsync(mill.Session, p.Id)).Single().Kg);
    }

    [Fact]
    public async Task A_pressing_numbers_its_bales_from_the_series_and_keeps_the_quality()
    {
        var (mill, g, _) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        var grade = await mill.MasterAsync("grades", ("applies_to", "LINT"), ("name", "Shankar-6"));
        var lot = (await svc.AvailableLintAsync(mill.Session)).Single();
        // Blank bale numbers under AUTO are filled from the series in line order. The second line
        // has no grade.
        var p = await svc.SaveAsync(mill.Session, Press(g, lot, new("", 165m, grade), new("", 166.5m, null), new("", 160m, grade)));
        Assert.Matches(@"^BP/\d\d-\d\d/00001$", p.PressNo);
        // The bale range joins the first and last number with " … ". The output is 165 + 166.5 +
        // 160 = 491.5 kg against 500 kg of input.
        Assert.Equal((3, No(1) + " … " + No(3), 491.5m, 500m, "Own"), (p.BaleCount, p.BaleRange, p.OutputKg, p.InputKg, p.OwnerText));
        Assert.Equal([(No(1), "Shankar-6", 165m), (No(2), null, 166.5m), (No(3), "Shankar-6", 160m)],
            p.Bales.Select(b => (b.BaleNo, (string?)b.GradeName, b.PressedKg)));
        Assert.Equal("Staple 28.5 mm   Mic 4.2   Strength 29.3 g/tex   Trash 2 %   Moisture 8 %", p.Quality.Text);
        // All 500 kg was taken, so no lot with zero kg left is offered.
        Assert.Empty(await svc.AvailableLintAsync(mill.Session));
    }

    [Fact]
    public async Task Opening_bales_are_own_at_a_rate_or_a_job_work_partys()
    {
        using var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        var svc = mill.Get<BaleService>();
        var lint = await mill.ItemAsync("Cotton lint");
        // An own opening entry with a rate of zero is refused, and the message asks for the rate
        // per quintal.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveOpeningAsync(mill.Session,
            new OpeningBalesInput(g, lint, null, null, 0m, null, null, null, [new("A1", 170m, null)])));
        Assert.Contains("rate per quintal", ex.Message);
        // Opening bales keep the numbers typed for them and get a document number from the
        // separate OB series.
        var own = await svc.SaveOpeningAsync(mill.Session, new OpeningBalesInput(g, lint, null, null, 16000m, 29m, 4.5m, null,
            [new("A1", 170m, null), new("A2", 172m, null)]));
        Assert.Equal((true, 2, "A1 … A2", "Own", 29m), (own.IsOpening, own.BaleCount, own.BaleRange, own.OwnerText, own.Quality.StapleMm));
        Assert.Matches(@"^OB/\d\d-\d\d/00001$", own.PressNo);
        var party = await mill.PartyAsync("Ramu Traders", "JOBWORK");
        // Job work bales belong to the party, so the zero rate that was refused for own bales is
        // accepted here.
        var jw = await svc.SaveOpeningAsync(mill.Session, new OpeningBalesInput(g, lint, null, party, 0m, null, null, null, [new("R1", 165m, null)]));
        Assert.Equal("Job work · Ramu Traders", jw.OwnerText);
        var stock = await svc.StockAsync(mill.Session);
        // Stock lists all three opening bales in order, and only the job work bale carries the
        // party as owner.
        Assert.Equal(["A1", "A2", "R1"], stock.Select(b => b.BaleNo));
        Assert.Equal(party, stock[2].OwnerPartyId);
    }

    [Fact]
    public async Task Pressings_are_listed_and_their_bales_show_in_stock_and_by_id()
    {
        var (mill, g, batch) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        // The Mill helper splits the 500 kg into three bales.
        var p = await mill.PressAsync(batch, 3);
        var today = DateOnly.FromDateTime(DateTime.Today);
        Assert.Equal([p.Id], (await svc.ListAsync(mill.Session, today, today)).Select(x => x.Id));
        var stock = await svc.StockAsync(mill.Session);
        // The first bales get 166.666 kg each, and the last takes the rest: 500 − 2 × 166.666 =
        // 166.668.
        Assert.Equal([166.666m, 166.666m, 166.668m], stock.Select(b => b.Kg));
        Assert.All(stock, b => Assert.Equal((p.PressNo, g, "Godown G1", "Cotton lint", Season), (b.PressNo, b.GodownId, b.GodownName, b.ItemName, b.SeasonName)));
        // The bales are asked for as [2, 0] but come back in bale order, not in the order of the
        // request.
        var labels = await svc.BalesAsync(mill.Session, [p.Bales[2].Id, p.Bales[0].Id]);
        Assert.Equal([p.Bales[0].BaleNo, p.Bales[2].BaleNo], labels.Select(b => b.BaleNo));
    }

    [Fact]
    public async Task Bales_move_to_another_godown_and_are_reweighed_with_a_reason()
    {
        var (mill, g, batch) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        var p = await mill.PressAsync(batch, 2);
        var g2 = await mill.GodownAsync("G2");
        // The transfer moves only the first bale and returns a BT document number.
        var no = await svc.TransferAsync(mill.Session, [p.Bales[0].Id], g2, null);
        Assert.Matches(@"^BT/\d\d-\d\d/00001$", no);
        Assert.Equal([g2, g], (await svc.StockAsync(mill.Session)).Select(b => b.GodownId));
        // A bale cannot be moved into the godown it already sits in.
        var again = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.TransferAsync(mill.Session, [p.Bales[0].Id], g2, null));
        Assert.Contains("already in that godown", again.Message);
        // A re-weigh with a blank reason is refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => svc.ReweighAsync(mill.Session, p.Bales[1].Id, 245m, ""));
        Assert.Matches(@"^BW/\d\d-\d\d/00001$", await svc.ReweighAsync(mill.Session, p.Bales[1].Id, 245m, "dried"));
        var bale = (await svc.BalesAsync(mill.Session, [p.Bales[1].Id])).Single();
        // The current weight becomes 245 kg, while the pressed weight stays at 250 kg, half of the
        // 500 kg lot.
        Assert.Equal((245m, 250m), (bale.Kg, bale.PressedKg));
        // A bale that has moved or been re-weighed holds its pressing posted.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(mill.Session, p.Id, "x"));
        // The refusal names the transfer document that holds the pressing in place.
        Assert.Contains(no, ex.Message);
    }

    [Fact]
    public async Task A_cancelled_pressing_gives_the_lint_back_and_frees_its_numbers()
    {
        var (mill, g, batch) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        var p = await mill.PressAsync(batch, 2);
        // Cancelling takes the bales out of stock and gives the full 500 kg back as loose lint.
        await svc.CancelAsync(mill.Session, p.Id, "wrong weights");
        Assert.Empty(await svc.StockAsync(mill.Session));
        Assert.Equal(500m, (await svc.AvailableLintAsync(mill.Session)).Single().Kg);
        var c = (await svc.GetAsync(mill.Session, p.Id))!;
        // The cancelled pressing keeps its two bale lines, along with the status and the reason.
        Assert.Equal(("CANCELLED", "wrong weights", 2), (c.Status, c.CancelReason, c.Bales.Count));
        // Pressing again reuses the first number of the cancelled pressing, so cancelled serials
        // go back to the series.
        Assert.Equal(p.Bales[0].BaleNo, (await mill.PressAsync(batch, 2)).Bales[0].BaleNo);
    }

    [Fact]
    public async Task A_bale_number_already_posted_is_refused()
    {
        var (mill, g, _) = await LintAsync();
        using var _m = mill;
        var svc = mill.Get<BaleService>();
        await mill.Get<GinningSettingsService>().SaveAsync(mill.Session, new GinningSettings(BaleNumbering: "MANUAL"));
        var lot = (await svc.AvailableLintAsync(mill.Session)).Single();
        var half = lot with { Kg = 250m };
        // Under MANUAL numbering every bale needs a number, so a blank one is refused.
        var blank = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, Press(g, half, new BaleLineInput("", 170m, null))));
        Assert.Contains("bale number of every bale", blank.Message);
        // "M1" and "m1" in the same pressing count as the same number entered twice.
        var twice = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, Press(g, half, new("M1", 120m, null), new("m1", 120m, null))));
        Assert.Contains("entered twice", twice.Message);
        var first = await svc.SaveAsync(mill.Session, Press(g, half, new BaleLineInput("M1", 170m, null)));
        // The same number differing only in case is also refused across pressings. The message
        // repeats the number as typed and names the earlier pressing and its season.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, Press(g, half, new BaleLineInput("m1", 170m, null))));
        Assert.Equal($"Bale number m1 is already used in pressing {first.PressNo} (season {Season}).", ex.Message);
        // One bale of 260 kg is more than the 250 kg of lint taken, so it is refused.
        var heavy = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, Press(g, half, new BaleLineInput("M2", 260m, null))));
        Assert.Contains("more than the lint taken", heavy.Message);
    }
}
