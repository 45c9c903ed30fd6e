/*
 * Runs the agency (CCI) work of AgencyService end to end, each test on a fresh Mill that is
 * disposed when the test ends: pending weighment slips, arrivals with correction and cancel, loose
 * and baled stock, ginning outturn, dispatches, and bills with GST, a shortfall deduction and a
 * seed purchase. Helpers build the agency, a fixed arrival input and a ginned, pressed setup.
 * Money is checked in paise and weight in kg, and VoucherAsync reads the posted ledger lines
 * straight from SQLite.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Agency;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;

namespace IxraLin.Tests;

public class AgencyTests
{
    /// <summary>
    /// The list calls below pass Today as both ends of the range, so each record made during a test
    /// has to fall on the local date of the run.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    // Added with the fields quick-add asks; the billing party is given afterwards on the Masters page.
    private static async Task<long> AgencyAsync(Mill mill, string code, long? partyId = null)
    {
        var id = await mill.MasterAsync("agencies", ("code", code), ("name", "CCI " + code), ("agency_type", "CCI"));
        // When a party is given, the helper returns EditAsync's result as the agency id.
        return partyId is null ? id : await mill.EditAsync("agencies", id, ("party_id", partyId));
    }

    /// <summary>
    /// Every arrival has the same farmer, vehicle, sysalor item and a rate of ₹7,000 a quintal;
    /// only the agency, godown, weight and slip change.
    /// </summary>
    private static async Task<AgencyArrivalInput> InputAsync(Mill mill, long agency, long godown, decimal kg, long? weighment = null) =>
        new(0, 0, agency, weighment, "ts09 ab 1234", "Ramaiah", "Adoni", "CCI/17", godown, await mill.ItemAsync("Sysalor"), null, 40, kg, null, 7000m, null);

    private static async Task<AgencyArrival> ArrivalAsync(Mill mill, long agency, long godown, decimal kg, long? weighment = null) =>
        await mill.Get<AgencyService>().SaveArrivalAsync(mill.Session, await InputAsync(mill, agency, godown, kg, weighment));

    /// <summary>
    /// xUnit's ThrowsAsync wants exactly BusinessRuleException, so a subclass, any other exception
    /// or no exception fails the test, and so does a message without the given words.
    /// </summary>
    private static async Task Refused(string message, Func<Task> save) =>
        Assert.Contains(message, (await Assert.ThrowsAsync<BusinessRuleException>(save)).Message);

    [Fact]
    public async Task Pending_weighments_list_unused_agency_slips_inward_and_outward()
    {
        using var mill = await Mill.StartAsync();
        var s = mill.Session;
        var svc = mill.Get<AgencyService>();
        var agency = await AgencyAsync(mill, "CCI1");
        var sysalor = await mill.ItemAsync("Sysalor");
        // Three slips: an agency inward with item and bags, an agency outward, and a purchase
        // inward that neither agency list may show.
        var inId = await mill.WeighmentAsync("INWARD_CCI", "AP21X1", 2500m, agencyId: agency, itemId: sysalor, bags: 25);
        var outId = await mill.WeighmentAsync("OUTWARD_CCI", "AP21X2", 1700m, agencyId: agency);
        await mill.WeighmentAsync("INWARD_PURCHASE", "AP21X3", 900m);

        // True asks for inward slips and false for outward ones.
        var inward = Assert.Single(await svc.PendingWeighmentsAsync(s, true));
        Assert.Equal((inId, agency, "AP21X1", sysalor, 25, 2500m), (inward.WeighmentId, inward.AgencyId, inward.VehicleNumber, inward.ItemId, inward.Bags, inward.Kg));
        Assert.Contains("CCI CCI1", inward.Display);
        Assert.Equal(outId, Assert.Single(await svc.PendingWeighmentsAsync(s, false)).WeighmentId);

        // A slip used by an arrival is no longer pending.
        await ArrivalAsync(mill, agency, await mill.GodownAsync("G1"), 2500m, inId);
        Assert.Empty(await svc.PendingWeighmentsAsync(s, true));
    }

    [Fact]
    public async Task An_arrival_is_saved_with_farmer_rate_and_amount_listed_and_cancelled()
    {
        using var mill = await Mill.StartAsync();
        var s = mill.Session;
        var svc = mill.Get<AgencyService>();
        var agency = await AgencyAsync(mill, "CCI1");
        var godown = await mill.GodownAsync("G1");

        var a = await ArrivalAsync(mill, agency, godown, 2500m);
        // 2,500 kg is 25 qtl, and 25 × ₹7,000 = ₹1,75,000 = 17,500,000 paise; the vehicle comes
        // back in upper case with its spaces kept.
        Assert.Equal(("Ramaiah", "TS09 AB 1234", 2500m, 7000m, 17_500_000L, "POSTED"), (a.FarmerName, a.VehicleNumber, a.Kg, a.RatePerQtl, a.AmountP, a.Status));
        // One loose lot, not baled, with 0 bales, holding the whole 2,500 kg.
        Assert.Equal((false, 0, 2500m), Assert.Single(await StockAsync(mill, agency)));

        // A correction keeps the number and moves the lot with it.
        var b = await svc.SaveArrivalAsync(s, await InputAsync(mill, agency, godown, 2400m) with { Id = a.Id, RowVersion = a.RowVersion, MoisturePercent = 9m });
        // A moisture of 9 % is stored as 900 basis points, and 24 qtl × ₹7,000 = ₹1,68,000 =
        // 16,800,000 paise.
        Assert.Equal((a.ArrivalNo, 2400m, 900, 16_800_000L), (b.ArrivalNo, b.Kg, b.MoistureBp, b.AmountP));
        Assert.Equal((false, 0, 2400m), Assert.Single(await StockAsync(mill, agency)));

        await svc.CancelArrivalAsync(s, a.Id, "wrong lorry");
        var listed = Assert.Single(await svc.ListArrivalsAsync(s, Today, Today));
        Assert.Equal(("CANCELLED", "wrong lorry"), (listed.Status, listed.CancelReason));
        // The cancelled arrival stays in the list with its reason, but its lot leaves the stock.
        Assert.Empty(await svc.StockAsync(s, agency));
    }

    [Fact]
    public async Task Arrivals_and_dispatches_refuse_wrong_slips_items_and_stock()
    {
        using var mill = await Mill.StartAsync();
        var s = mill.Session;
        var svc = mill.Get<AgencyService>();
        var (a1, a2) = (await AgencyAsync(mill, "CCI1"), await AgencyAsync(mill, "CCI2"));
        var godown = await mill.GodownAsync("G1");

        var slip = await mill.WeighmentAsync("INWARD_CCI", "AP1", 1000m, agencyId: a2);
        // These refusals come before the first arrival is saved, so each one fails on its own
        // check and not on the slip being used already.
        await Refused("for another agency", () => ArrivalAsync(mill, a1, godown, 1000m, slip));
        var outSlip = await mill.WeighmentAsync("OUTWARD_CCI", "AP2", 1000m);
        await Refused("not a completed CCI / agency inward", () => ArrivalAsync(mill, a1, godown, 1000m, outSlip));
        var input = await InputAsync(mill, a2, godown, 1000m, slip);
        // The slip belongs to a2 here, so only the cotton seed item is refused.
        await Refused("for sysalor", async () => await svc.SaveArrivalAsync(s, input with { ItemId = await mill.ItemAsync("Cotton seed") }));
        var first = await ArrivalAsync(mill, a2, godown, 1000m, slip);
        await Refused("already entered in " + first.ArrivalNo, () => ArrivalAsync(mill, a2, godown, 1000m, slip));
        // A RowVersion one above the stored value acts as a stale copy, so the save is refused.
        await Refused("changed by someone else", () => svc.SaveArrivalAsync(s, input with { Id = first.Id, RowVersion = first.RowVersion + 1 }));

        // A dispatch of loose weight only, with no slip and no bales, drawn from the 1,000 kg
        // arrival.
        AgencyDispatchInput Loose(decimal kg) => new(a2, null, "V", "", null, "", [], [new JobDeliveryLoose(first.ItemId, null, godown, kg, 0)]);
        await Refused("has only 1000 kg", () => svc.SaveDispatchAsync(s, Loose(1200m)));
        var d = await svc.SaveDispatchAsync(s, Loose(400m));
        // Once its lot has gone out, the arrival cannot be cancelled.
        await Refused("already been used in " + d.DispatchNo, () => svc.CancelArrivalAsync(s, first.Id, "x"));
    }

    // 10,000 kg of the agency's sysalor ginned to 3,150 kg lint (31.5 %) and 6,500 kg seed; the lint pressed into 18 bales.
    private static async Task<(AgencyService, long Agency, long Godown, long Batch, long Pressing)> GinnedAsync(Mill mill, long? partyId = null)
    {
        var agency = await AgencyAsync(mill, "CCI1", partyId);
        var godown = await mill.GodownAsync("G1");
        await ArrivalAsync(mill, agency, godown, 6000m);
        await ArrivalAsync(mill, agency, godown, 4000m);
        // Both arrivals go into the batch, 6,000 + 4,000 = 10,000 kg of sysalor, as the outturn
        // check later confirms.
        var batch = await mill.GinAsync(await mill.SysalorLotsAsync("AGENCY"), 3150m, 6500m);
        // 3,150 kg of lint pressed into 18 bales gives 175 kg a bale, which is the weight the next
        // test expects of each bale.
        return (mill.Get<AgencyService>(), agency, godown, batch.Id, (await mill.PressAsync(batch, 18)).Id);
    }

    /// <summary>
    /// Rows are reduced to (Baled, Bales, Kg) so a whole stock list compares in one assert, in the
    /// order the service returns them.
    /// </summary>
    private static async Task<List<(bool, int, decimal)>> StockAsync(Mill mill, long agency) =>
        (await mill.Get<AgencyService>().StockAsync(mill.Session, agency)).Select(r => (r.Baled, r.Bales, r.Kg)).ToList();

    [Fact]
    public async Task Ginned_and_pressed_agency_stock_shows_its_bales_and_outturn_and_goes_out_on_a_dispatch()
    {
        using var mill = await Mill.StartAsync();
        var s = mill.Session;
        var (svc, agency, godown, _, _) = await GinnedAsync(mill);
        // The loose seed of 6,500 kg first, then the 18 bales holding 3,150 kg of lint.
        Assert.Equal([(false, 0, 6500m), (true, 18, 3150m)], await StockAsync(mill, agency));
        var bales = await svc.BalesAsync(s, agency);
        Assert.Equal(18, bales.Count(b => b.Kg == 175m));
        var o = Assert.Single(await svc.OutturnAsync(s, Today, Today));
        // Lint percent is 3,150 ÷ 10,000 = 31.5 %.
        Assert.Equal((10000m, 3150m, 6500m, 31.5m, 150m), (o.SysalorKg, o.LintKg, o.SeedKg, o.LintPercent, o.ShortKg));

        // Ten bales and 2,000 kg of seed leave on the agency's outward slip.
        var slip = await mill.WeighmentAsync("OUTWARD_CCI", "KA01Z9", 3750m, agencyId: agency);
        var d = await svc.SaveDispatchAsync(s, new AgencyDispatchInput(agency, slip, "", "do-7", "Spinner", "",
            bales.Take(10).Select(b => b.BaleId).ToList(), [new JobDeliveryLoose(await mill.ItemAsync("Cotton seed"), null, godown, 2000m, 40)]));
        // 10 bales × 175 kg = 1,750 kg of lint plus 2,000 kg of seed gives the slip's 3,750 kg;
        // the 11 lines are the 10 bales and one loose line, and the DO number comes back in upper
        // case.
        Assert.Equal(("KA01Z9", "DO-7", 10, 3750m, 11), (d.VehicleNumber, d.DoNo, d.BaleCount, d.Kg, d.Lines.Count));
        // Seed falls to 6,500 − 2,000 = 4,500 kg, and 8 bales × 175 = 1,400 kg of lint are left.
        Assert.Equal([(false, 0, 4500m), (true, 8, 1400m)], await StockAsync(mill, agency));

        await svc.CancelDispatchAsync(s, d.Id, "lorry broke down");
        Assert.Equal("CANCELLED", Assert.Single(await svc.ListDispatchesAsync(s, Today, Today)).Status);
        // Cancelling the dispatch puts back every bale and kg it took.
        Assert.Equal([(false, 0, 6500m), (true, 18, 3150m)], await StockAsync(mill, agency));
        Assert.Single(await svc.PendingWeighmentsAsync(s, false)); // the slip is free again

        // A bale moved to another godown counts there only.
        await mill.Get<BaleService>().TransferAsync(s, [bales[0].BaleId], await mill.GodownAsync("G2"), null);
        // 17 × 175 = 2,975 kg stay in G1, and the moved bale shows as a row of its own.
        Assert.Equal([(false, 0, 6500m), (true, 17, 2975m), (true, 1, 175m)], await StockAsync(mill, agency));
    }

    [Fact]
    public async Task A_gp_bill_charges_gst_recovers_the_shortfall_buys_seed_posts_and_cancels()
    {
        using var mill = await Mill.StartAsync();
        var s = mill.Session;
        // This billing party is made without the third PartyAsync argument that the IGST test
        // passes, and here the bill splits its tax into CGST and SGST.
        var (svc, agency, _, batch, pressing) = await GinnedAsync(mill, await mill.PartyAsync("CCI Adoni branch", "CUSTOMER"));
        var u = await svc.UnbilledAsync(s, agency);
        Assert.Equal((batch, pressing, 6500m, "CCI Adoni branch"), (Assert.Single(u.Ginning).Id, Assert.Single(u.Pressings).Id, u.SeedInStockKg, u.BillingParty));

        // 100 qtl × ₹500 + 18 bales × ₹300 + ₹600 loading = ₹56,000 + 5 % GST, less the 150 kg shortfall at
        // ₹16,000/qtl and 500 kg of seed the mill buys at ₹3,000/qtl.
        var input = new AgencyBillInput(agency, [batch], [pressing], 500m, 300m, 600m, "Loading", 5m, 24000m, "Outturn shortfall", 500m, 3000m, null);
        var p = await svc.PreviewBillAsync(s, input);
        // Ginning is 100 qtl × ₹500 = 5,000,000 p, pressing 18 × ₹300 = 540,000 p, taxable 50,000
        // + 5,400 + 600 = ₹56,000; 5 % is ₹2,800, split 140,000 p each; the deduction is 1.5 qtl ×
        // ₹16,000 = ₹24,000 and the seed 5 qtl × ₹3,000 = ₹15,000; net 56,000 + 2,800 − 24,000 −
        // 15,000 = ₹19,800.
        Assert.Equal((5_000_000L, 540_000L, 5_600_000L, 140_000L, 140_000L, 0L, 2_400_000L, 1_500_000L, 1_980_000L, 31.5m),
            (p.GinningP, p.PressingP, p.TaxableP, p.CgstP, p.SgstP, p.IgstP, p.DeductionP, p.SeedP, p.NetP, p.OutturnPercent));
        var bill = await svc.SaveBillAsync(s, input);
        Assert.StartsWith("CB/", bill.BillNo);
        Assert.Equal(p, bill.Calc);
        Assert.Equal(bill.Id, Assert.Single(await svc.ListBillsAsync(s, Today, Today)).Id);
        u = await svc.UnbilledAsync(s, agency);
        // Seed in stock falls from 6,500 to 6,000 kg by the 500 kg the mill bought on the bill.
        Assert.Equal((0, 0, 6000m), (u.Ginning.Count, u.Pressings.Count, u.SeedInStockKg));
        // The voucher balances: debits 1,980,000 + 2,400,000 + 1,500,000 = 5,880,000 p match
        // credits 5,600,000 + 140,000 + 140,000.
        Assert.Equal([("PARTY", 1_980_000L, 0L), ("AGENCY_INCOME", 0, 5_600_000), ("CGST_OUT", 0, 140_000), ("SGST_OUT", 0, 140_000),
            ("AGENCY_RECOVERY", 2_400_000, 0), ("SEED_PURCHASE", 1_500_000, 0)], await VoucherAsync(mill, bill.Id, "POSTED"));

        await svc.CancelBillAsync(s, bill.Id, "rates revised");
        Assert.Empty(await VoucherAsync(mill, bill.Id, "POSTED"));
        u = await svc.UnbilledAsync(s, agency);
        // Cancelling frees the batch and the pressing for billing again and returns the 500 kg of
        // seed.
        Assert.Equal((1, 1, 6500m), (u.Ginning.Count, u.Pressings.Count, u.SeedInStockKg));
    }

    [Fact]
    public async Task Bills_and_bale_dispatches_refuse_work_that_is_not_the_agencys_or_is_billed()
    {
        using var mill = await Mill.StartAsync();
        var s = mill.Session;
        var (svc, agency, godown, batch, pressing) = await GinnedAsync(mill, await mill.PartyAsync("CCI Guntur", "CUSTOMER", "37"));
        var other = await AgencyAsync(mill, "CCI2");
        await ArrivalAsync(mill, other, godown, 1000m);
        var otherBatch = await mill.GinAsync(await mill.SysalorLotsAsync("AGENCY"), 300m, 650m);
        var otherBale = (await mill.PressAsync(otherBatch, 1)).Bales[0].Id;

        // The plainest valid bill: no other charges, deduction or seed; each refusal below changes
        // one field of it.
        var bill = new AgencyBillInput(agency, [batch], [pressing], 500m, 300m, 0m, null, 5m, 0m, null, 0m, 0m, null);
        await Refused("billing party of CCI CCI2", () => svc.SaveBillAsync(s, bill with { AgencyId = other }));
        await Refused("Select the ginning batches", () => svc.SaveBillAsync(s, bill with { GinningBatchIds = [], PressingIds = [] }));
        // The same batch id given twice is refused even though the batch is unbilled.
        await Refused("selected twice", () => svc.SaveBillAsync(s, bill with { GinningBatchIds = [batch, batch] }));
        await Refused("rate per quintal for the cotton seed", () => svc.SaveBillAsync(s, bill with { SeedKg = 10m }));
        await Refused("what the other charges are for", () => svc.SaveBillAsync(s, bill with { OtherCharges = 100m }));
        await Refused("is not CCI CCI1's sysalor", () => svc.SaveBillAsync(s, bill with { GinningBatchIds = [otherBatch.Id] }));
        await Refused("does not belong to CCI CCI1", () => svc.SaveDispatchAsync(s, new AgencyDispatchInput(agency, null, "V", "", null, "", [otherBale], [])));
        // A billing party in another state pays IGST: 5 % of ₹50,000 + ₹5,400.
        var saved = (await svc.SaveBillAsync(s, bill)).Calc;
        Assert.Equal((0L, 277_000L), (saved.CgstP, saved.IgstP));
        // Once billed, the same batches and pressing cannot go on a second bill.
        await Refused("already billed", () => svc.SaveBillAsync(s, bill));
        // Without the view right no slip or preview is given; another branch's preview counts none of this work.
        var clerk = s with { Permissions = ["AGENCY.CREATE"] };
        // The clerk holds only AGENCY.CREATE, so both the slip list and the preview are refused
        // for want of the view right.
        await Refused("permission", () => svc.PendingWeighmentsAsync(clerk, true));
        await Refused("permission", () => svc.PreviewBillAsync(clerk, bill));
        var far = await svc.PreviewBillAsync(s with { BranchId = s.BranchId + 1 }, bill);
        // With another BranchId the preview finds none of this work: 0 g of sysalor and 0 bales.
        Assert.Equal((0L, 0), (far.SysalorG, far.Bales));
    }

    private static async Task<List<(string, long, long)>> VoucherAsync(Mill mill, long billId, string status)
    {
        // Reads the ledger directly rather than through a service, so the test sees exactly what
        // was posted.
        await using var c = await mill.Get<SqliteConnectionFactory>().OpenAsync();
        // COALESCE names a line by its account's system key, or by the account kind where the key
        // is null; lines come back in line id order.
        return (await c.QueryAsync<(string, long, long)>(
            "SELECT COALESCE(a.system_key, a.kind), l.debit_p, l.credit_p FROM vouchers v JOIN voucher_lines l ON l.voucher_id = v.id\n" +
            "JOIN accounts a ON a.id = l.account_id WHERE v.source_doc_type = 'AGENCY_BILL' AND v.source_doc_id = @billId AND v.status = @status ORDER BY l.id",
            new { billId, status })).ToList();
    }
}
