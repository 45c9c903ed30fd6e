/*
 * Drives JobWorkService through a party's sysalor. The sysalor comes in on a receipt, is ginned
 * and pressed in the mill, and goes back on a delivery, and the work is charged on a bill that
 * posts a voucher. The helpers build that chain: ReceiveAsync for a receipt, ProcessAsync for
 * receipt through ginning to pressing, and Bill with VoucherAsync for charging and reading the
 * posting back. Each test checks what the party holds, what is still pending or unbilled, and that
 * each cancel puts stock, slips and work back. It also checks the refusals for reused slips, stale
 * edits, over-delivery and bad bill selections.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;

namespace IxraLin.Tests;

public class JobWorkTests
{
    /// <summary>
    /// The range runs from yesterday to tomorrow, so documents dated today fall inside it.
    /// </summary>
    static readonly DateOnly From = DateOnly.FromDateTime(DateTime.Today).AddDays(-1), To = From.AddDays(2);

    /// <summary>A receipt of the party's sysalor into the godown, typed or from a slip.</summary>
    static async Task<JobReceipt> ReceiveAsync(Mill mill, long party, long godown, decimal kg, long? weighment = null) =>
        await mill.Get<JobWorkService>().SaveReceiptAsync(mill.Session,
            new JobReceiptInput(0, 0, party, weighment, "ap 21 x 1", godown, await mill.ItemAsync("Sysalor"), null, 40, kg, 8m, null));

    [Fact]
    public async Task Pending_job_work_slips_are_listed_by_direction_until_a_document_takes_them()
    {
        using var mill = await Mill.StartAsync();
        var jw = mill.Get<JobWorkService>();
        var party = await mill.PartyAsync("Ramaiah", "JOBWORK");
        var inward = await mill.WeighmentAsync("INWARD_JOBWORK", "AP21X1", 5000m, party, bags: 40);
        var outward = await mill.WeighmentAsync("OUTWARD_JOBWORK", "AP21X2", 1200m, party);
        // A purchase slip is never offered as pending job work, even for a job work party.
        await mill.WeighmentAsync("INWARD_PURCHASE", "AP21X3", 900m, party);

        // true asks for inward slips and false for outward ones. Each list has exactly one of the
        // two job work slips.
        var pin = Assert.Single(await jw.PendingWeighmentsAsync(mill.Session, true));
        Assert.Equal((inward, 5000m, 40, "Ramaiah"), (pin.WeighmentId, pin.Kg, pin.Bags, pin.PartyName));
        Assert.Equal(outward, Assert.Single(await jw.PendingWeighmentsAsync(mill.Session, false)).WeighmentId);

        await ReceiveAsync(mill, party, await mill.GodownAsync("G1"), 5000m, inward);
        // Once a receipt takes the inward slip, it is no longer pending.
        Assert.Empty(await jw.PendingWeighmentsAsync(mill.Session, true));
    }

    [Fact]
    public async Task A_receipt_opens_a_party_lot_is_listed_and_its_cancel_takes_the_stock_back()
    {
        using var mill = await Mill.StartAsync();
        var jw = mill.Get<JobWorkService>();
        var party = await mill.PartyAsync("Ramaiah", "JOBWORK");
        var godown = await mill.GodownAsync("G1");
        var slip = await mill.WeighmentAsync("INWARD_JOBWORK", "AP21X9", 5000m, party);

        var weighed = await ReceiveAsync(mill, party, godown, 5000m, slip);
        var keyed = await ReceiveAsync(mill, party, godown, 1500.5m);
        // The slip's vehicle replaces the typed one; a keyed receipt keeps the typed one in capitals.
        Assert.Equal(("AP21X9", slip, 800), (weighed.VehicleNumber, weighed.WeighmentId, weighed.MoistureBp));
        Assert.Equal(("AP 21 X 1", 1500.5m, "Sysalor"), (keyed.VehicleNumber, keyed.Kg, keyed.ItemName));
        // Both receipts are dated today, and the later one is listed first.
        Assert.Equal([keyed.Id, weighed.Id], (await jw.ListReceiptsAsync(mill.Session, From, To)).Select(r => r.Id));
        // The two receipts for the same item, 5000 + 1500.5, add up to one stock row of 6500.5 kg.
        Assert.Equal(6500.5m, Assert.Single(await jw.PartyStockAsync(mill.Session, party)).Kg);

        // The same slip cannot feed a second receipt.
        var twice = await Assert.ThrowsAsync<BusinessRuleException>(() => ReceiveAsync(mill, party, godown, 5000m, slip));
        Assert.Contains(weighed.ReceiptNo, twice.Message);

        // An edit keeps the number and replaces the lot's stock; an edit from a stale copy is refused.
        var edited = await jw.SaveReceiptAsync(mill.Session, new JobReceiptInput(keyed.Id, keyed.RowVersion, party, null, "AP 21 X 1", godown, keyed.ItemId, null, 40, 1600m, null, null));
        // The edit keeps the receipt number and raises RowVersion from 1 to 2. The lot now holds
        // 1600 kg instead of 1500.5 kg.
        Assert.Equal((keyed.ReceiptNo, 1600m, 2L), (edited.ReceiptNo, edited.Kg, edited.RowVersion));
        var stale = await Assert.ThrowsAsync<BusinessRuleException>(() => jw.SaveReceiptAsync(mill.Session,
            new JobReceiptInput(keyed.Id, keyed.RowVersion, party, null, "", godown, keyed.ItemId, null, 0, 1m, null, null)));
        Assert.Contains("changed by someone else", stale.Message);

        await jw.CancelReceiptAsync(mill.Session, weighed.Id, "wrong party");
        var cancelled = (await jw.ListReceiptsAsync(mill.Session, From, To)).Single(r => r.Id == weighed.Id);
        Assert.Equal(("CANCELLED", "wrong party"), (cancelled.Status, cancelled.CancelReason));
        // Cancelling the weighed receipt takes its 5000 kg back out, which leaves only the edited
        // 1600 kg.
        Assert.Equal(1600m, Assert.Single(await jw.PartyStockAsync(mill.Session, party)).Kg);
        // The cancelled receipt's slip is pending again.
        Assert.Single(await jw.PendingWeighmentsAsync(mill.Session, true));
    }

    /// <summary>The party's sysalor received, ginned into lint and seed, and the lint pressed into bales.</summary>
    static async Task<(long Party, long Godown, GinningBatch Batch, BalePressing Press)> ProcessAsync(
        Mill mill, string name = "Ramaiah", string state = "36")
    {
        var party = await mill.PartyAsync(name, "JOBWORK", state);
        // The godown name comes from the first three letters, so each party processed in a test
        // gets its own godown.
        var godown = await mill.GodownAsync("G" + name[..3]);
        await ReceiveAsync(mill, party, godown, 1000m);
        // Only this party's job work lots are ginned, and 1000 kg gives 340 kg of lint and 620 kg
        // of seed.
        var batch = await mill.GinAsync((await mill.SysalorLotsAsync("JOBWORK")).Where(l => l.OwnerPartyId == party).ToList(), 340m, 620m);
        return (party, godown, batch, await mill.PressAsync(batch, 2));
    }

    [Fact]
    public async Task After_ginning_and_pressing_the_party_holds_its_seed_loose_and_its_lint_in_bales()
    {
        using var mill = await Mill.StartAsync();
        var jw = mill.Get<JobWorkService>();
        var (party, _, _, press) = await ProcessAsync(mill);
        await ProcessAsync(mill, "Venkatesh");

        // The sysalor ginned and the lint pressed net to nothing and drop out.
        var stock = await jw.PartyStockAsync(mill.Session, party);
        // Sysalor received and ginned (1000 − 1000) and lint made and pressed (340 − 340) both net
        // to zero and are not shown. That leaves 620 kg of loose seed and 340 kg in 2 bales.
        Assert.Equal([("Cotton seed", false, 0, 620m), ("Cotton lint", true, 2, 340m)], stock.Select(r => (r.ItemName, r.Baled, r.Bales, r.Kg)));
        // Without a party filter, both parties' two rows are counted.
        Assert.Equal(4, (await jw.PartyStockAsync(mill.Session)).Count);
        var bales = await jw.PartyBalesAsync(mill.Session, party);
        Assert.Equal(press.Bales.Select(b => (b.BaleNo, 170m)), bales.Select(b => (b.BaleNo, b.Kg)));
        // The ginned receipt can no longer be cancelled.
        var receipt = (await jw.ListReceiptsAsync(mill.Session, From, To)).Single(r => r.PartyId == party);
        // The receipt's sysalor went into a GB batch, so the receipt can no longer be cancelled.
        var used = await Assert.ThrowsAsync<BusinessRuleException>(() => jw.CancelReceiptAsync(mill.Session, receipt.Id, "x"));
        Assert.Contains("already been used in GB/", used.Message);
    }

    [Fact]
    public async Task A_delivery_sends_bales_and_loose_seed_back_and_its_cancel_returns_them()
    {
        using var mill = await Mill.StartAsync();
        var jw = mill.Get<JobWorkService>();
        var (party, godown, _, _) = await ProcessAsync(mill);
        var slip = await mill.WeighmentAsync("OUTWARD_JOBWORK", "TS09Y7", 950m, party);
        var bales = await jw.PartyBalesAsync(mill.Session, party);
        var seed = await mill.ItemAsync("Cotton seed");

        var d = await jw.SaveDeliveryAsync(mill.Session, new JobDeliveryInput(party, slip, "", "returned",
            bales.Select(b => b.BaleId).ToList(), [new JobDeliveryLoose(seed, null, godown, 600m, 12)]));
        // The slip reads 950 kg, but the delivery's kg is the goods sent: 340 kg of bales plus 600
        // kg of seed, 940 kg in all.
        Assert.Equal(("TS09Y7", 940m, 2), (d.VehicleNumber, d.Kg, d.BaleCount));
        // Bale lines come first and the loose seed line follows, and the seed line has no bale
        // number.
        Assert.Equal([bales[0].BaleNo, bales[1].BaleNo, null], d.Lines.Select(l => l.BaleNo));
        Assert.Equal(d.Id, Assert.Single(await jw.ListDeliveriesAsync(mill.Session, From, To)).Id);
        // The seed left is 620 − 600 = 20 kg. The bales have gone, so only the seed row remains.
        Assert.Equal(20m, Assert.Single(await jw.PartyStockAsync(mill.Session, party)).Kg);
        Assert.Empty(await jw.PartyBalesAsync(mill.Session, party));
        // The delivery used the outward slip, so it is no longer pending.
        Assert.Empty(await jw.PendingWeighmentsAsync(mill.Session, false));
        // Nothing more than the party holds goes out.
        var over = await Assert.ThrowsAsync<BusinessRuleException>(() => jw.SaveDeliveryAsync(mill.Session, new(party, null, "x", "", [], [new(seed, null, godown, 21m, 0)])));
        Assert.Contains("has only 20 kg", over.Message);

        await jw.CancelDeliveryAsync(mill.Session, d.Id, "wrong truck");
        Assert.Equal("CANCELLED", Assert.Single(await jw.ListDeliveriesAsync(mill.Session, From, To)).Status);
        // Cancelling puts back both the seed and the lint, and the bales return to the party.
        Assert.Equal([620m, 340m], (await jw.PartyStockAsync(mill.Session, party)).Select(r => r.Kg));
        Assert.Equal(2, (await jw.PartyBalesAsync(mill.Session, party)).Count);
        Assert.Single(await jw.PendingWeighmentsAsync(mill.Session, false));
    }

    static JobBillInput Bill(long party, IReadOnlyList<long> batches, IReadOnlyList<long> pressings, decimal seedKg = 0) =>
        new(party, batches, pressings, 50m, 100m, 0, "", 18m, seedKg, seedKg > 0 ? 310m : 0, "");

    static async Task<List<(string? Key, long? Party, long Dr, long Cr)>> VoucherAsync(Mill mill, long billId)
    {
        // The query reads the lines of the bill's posted voucher only, in the order they were
        // written. Once the bill is cancelled, the list comes back empty.
        await using var c = await mill.Get<SqliteConnectionFactory>().OpenAsync();
        return (await c.QueryAsync<(string? Key, long? Party, long Dr, long Cr)>(
            "SELECT a.system_key, a.party_id, l.debit_p, l.credit_p FROM vouchers v JOIN voucher_lines l ON l.voucher_id = v.id JOIN accounts a ON a.id = l.account_id\n" +
            "WHERE v.source_doc_type = 'JOBWORK_BILL' AND v.source_doc_id = @billId AND v.status = 'POSTED' ORDER BY l.id", new { billId })).ToList();
    }

    [Fact]
    public async Task A_bill_charges_the_unbilled_work_buys_seed_posts_and_its_cancel_puts_everything_back()
    {
        using var mill = await Mill.StartAsync();
        var jw = mill.Get<JobWorkService>();
        var (party, _, batch, press) = await ProcessAsync(mill);
        // The second party is in state "29", so its bill is inter-state.
        var (far, _, farBatch, _) = await ProcessAsync(mill, "Karnataka Traders", "29");

        var u = await jw.UnbilledAsync(mill.Session, party);
        // The unbilled work is the one batch of 1000 kg and the one pressing of 2 bales, plus 620
        // kg of seed still in stock.
        Assert.Equal((batch.Id, 1000m, press.Id, 2, 620m), (Assert.Single(u.Ginning).Id, u.Ginning[0].SysalorKg, Assert.Single(u.Pressings).Id, u.Pressings[0].Bales, u.SeedInStockKg));
        // 10 qtl × ₹50 + 2 bales × ₹100 = ₹700, GST 18 % split in the state and IGST across it.
        var intra = await jw.PreviewBillAsync(mill.Session, Bill(party, [batch.Id], [press.Id]));
        // ₹500 + ₹200 = ₹700 taxable. CGST and SGST are each 9 %, ₹63, and the net is ₹826, or
        // 82_600.
        Assert.Equal((50_000L, 20_000L, 70_000L, 6_300L, 6_300L, 0L, 82_600L), (intra.GinningP, intra.PressingP, intra.TaxableP, intra.CgstP, intra.SgstP, intra.IgstP, intra.NetP));
        var inter = await jw.PreviewBillAsync(mill.Session, Bill(far, [farBatch.Id], []));
        // For the inter-state party, 10 quintals × ₹50 = ₹500. IGST of 18 % is ₹90, for a net of
        // ₹590.
        Assert.Equal((true, 0L, 9_000L, 59_000L), (inter.InterState, inter.CgstP, inter.IgstP, inter.NetP));
        // 10.5 kg of seed at ₹310/qtl (₹32.55) comes off after tax; ₹793.45 rounds to ₹793.
        var seeded = await jw.PreviewBillAsync(mill.Session, Bill(party, [batch.Id], [press.Id], 10.5m));
        Assert.Equal((3_255L, -45L, 79_300L), (seeded.SeedP, seeded.RoundOffP, seeded.NetP));

        var bill = await jw.SaveBillAsync(mill.Session, Bill(party, [batch.Id], [press.Id], 10.5m));
        // The saved bill carries exactly the figures the preview gave.
        Assert.Equal(seeded, bill.Calc);
        Assert.Matches("^JB/.+/00001$", bill.BillNo);
        Assert.Equal(bill.Id, Assert.Single(await jw.ListBillsAsync(mill.Session, From, To)).Id);
        Assert.Equal([(null, party, 79_300L, 0L), ("JOBWORK_INCOME", null, 0, 70_000), ("CGST_OUT", null, 0, 6_300), ("SGST_OUT", null, 0, 6_300),
            ("SEED_PURCHASE", null, 3_255, 0), ("ROUND_OFF", null, 45, 0)], await VoucherAsync(mill, bill.Id));
        u = await jw.UnbilledAsync(mill.Session, party);
        // Everything is billed, and the 10.5 kg of seed bought comes off the party's stock: 620 −
        // 10.5 = 609.5.
        Assert.Equal((0, 0, 609.5m), (u.Ginning.Count, u.Pressings.Count, u.SeedInStockKg));
        // A batch already on a live bill cannot be billed again.
        var again = await Assert.ThrowsAsync<BusinessRuleException>(() => jw.SaveBillAsync(mill.Session, Bill(party, [batch.Id], [])));
        Assert.Contains("already billed", again.Message);

        await jw.CancelBillAsync(mill.Session, bill.Id, "rate wrong");
        Assert.Equal(("CANCELLED", "rate wrong"), (Assert.Single(await jw.ListBillsAsync(mill.Session, From, To)).Status, (await jw.GetBillAsync(mill.Session, bill.Id))!.CancelReason));
        // The cancelled bill leaves no posted voucher lines.
        Assert.Empty(await VoucherAsync(mill, bill.Id));
        u = await jw.UnbilledAsync(mill.Session, party);
        // Cancelling makes the batch and the pressing unbilled again and gives back the 10.5 kg of
        // seed.
        Assert.Equal((1, 1, 620m), (u.Ginning.Count, u.Pressings.Count, u.SeedInStockKg));
    }

    [Fact]
    public async Task A_bill_with_nothing_to_charge_a_batch_twice_or_another_partys_batch_is_refused()
    {
        using var mill = await Mill.StartAsync();
        var jw = mill.Get<JobWorkService>();
        var (party, _, batch, _) = await ProcessAsync(mill);
        var otherBatch = (await ProcessAsync(mill, "Venkatesh")).Batch;
        // Refused saves the bill, expects a refusal, and returns its message for the checks below.
        async Task<string> Refused(JobBillInput b) => (await Assert.ThrowsAsync<BusinessRuleException>(() => jw.SaveBillAsync(mill.Session, b))).Message;

        Assert.Contains("Select the ginning batches", await Refused(Bill(party, [], [])));
        Assert.Contains("selected twice", await Refused(Bill(party, [batch.Id, batch.Id], [])));
        // The batch belongs to Venkatesh, and the message names the party that was billed.
        Assert.Contains("is not Ramaiah's job work", await Refused(Bill(party, [otherBatch.Id], [])));
        // The preview needs the view right, and another branch's preview counts none of this work.
        Assert.Contains("permission", (await Assert.ThrowsAsync<BusinessRuleException>(() => jw.PreviewBillAsync(mill.Session with { Permissions = ["JOBWORK.CREATE"] }, Bill(party, [batch.Id], [])))).Message);
        // From another branch the preview is allowed but counts none of the batch's sysalor.
        Assert.Equal(0L, (await jw.PreviewBillAsync(mill.Session with { BranchId = mill.Session.BranchId + 1 }, Bill(party, [batch.Id], []))).SysalorG);
    }
}
