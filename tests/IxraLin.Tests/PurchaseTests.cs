/*
 * Drives the sysalor purchase service and the master service against a fresh mill in each test.
 * Helpers build a standard bill and read back the accounting voucher a bill posted. The tests
 * check master lookups and field rules, a keyed-in bill's figures against SysalorCalc along with
 * its stock and voucher, billing a weighment, edits guarded by row version, cancellation, the
 * ginned-lot check on a godown change, and the service's refusals. Each test builds its own
 * masters, so none depends on another's data.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Ginning;
using IxraLin.Services.Masters;
using IxraLin.Services.Purchase;

namespace IxraLin.Tests;

/// <summary>The Sysalor purchase page's jobs: masters by F2 quick-add, keyed-in and weighbridge bills, edit, list, cancel.</summary>
public class PurchaseTests
{
    /// <summary>
    /// Builds a new bill (Id and RowVersion 0) of 50 bags at 1 kg a bag, 12 % moisture, ₹7,000 per
    /// quintal, a ₹200 quality cut and ₹300 hamali, with no broker. When a weighment is given, its
    /// net becomes the bill's gross, so the weighment test passes 0 kg.
    /// </summary>
    private static SysalorPurchaseInput Bill(long supplier, long godown, long item, decimal kg = 5_000m, long? weighment = null) =>
        new(0, 0, weighment, supplier, null, godown, item, null, null, 50, kg, 1m, 12m, 7_000m, 200m, Hamali: 300m);

    /// <summary>
    /// Returns the summed debit and credit lines and the status of the voucher posted for a
    /// purchase bill. The rows are grouped by voucher and read as a single row, so the call throws
    /// unless the bill has exactly one voucher.
    /// </summary>
    private static async Task<(long Dr, long Cr, string Status)> VoucherAsync(Mill mill, long billId)
    {
        await using var c = await mill.Get<SqliteConnectionFactory>().OpenAsync();
        return await c.QuerySingleAsync<(long, long, string)>(
            "SELECT SUM(l.debit_p), SUM(l.credit_p), v.status FROM vouchers v JOIN voucher_lines l ON l.voucher_id = v.id\n" +
            "WHERE v.source_doc_type = 'PURCHASE' AND v.source_doc_id = @billId GROUP BY v.id", new { billId });
    }

    [Fact]
    public async Task Quick_added_masters_appear_in_their_lookups()
    {
        using var mill = await Mill.StartAsync();
        var ms = mill.Get<MasterService>();
        var supplier = await mill.MasterAsync("parties", ("code", "F1"), ("name", "Ramaiah"), ("roles", new[] { "FARMER" }), ("village", "Adoni"));
        var godown = await mill.GodownAsync("G1");
        // The item form stores its base unit as an id, so the Quintal unit's id is looked up
        // first.
        var qtl = (await ms.LookupAsync("uoms", mill.Session)).Single(u => u.Display == "Quintal").Id;
        var item = await mill.MasterAsync("items", ("name", "Kapas DCH"), ("category", "SYSALOR"), ("base_uom_id", qtl));
        var variety = await mill.MasterAsync("varieties", ("kind", "COTTON"), ("code", "DCH"), ("name", "DCH-32"));
        var grade = await mill.MasterAsync("grades", ("applies_to", "SYSALOR"), ("name", "FAQ"));

        // Each lookup builds Display from its own master: a party as name and village, a godown as
        // 'Godown' and its code, and the others by name.
        foreach (var (key, id, text) in new[] { ("parties", supplier, "Ramaiah — Adoni"), ("godowns", godown, "Godown G1"),
                     ("items", item, "Kapas DCH"), ("varieties", variety, "DCH-32"), ("grades", grade, "FAQ") })
            Assert.Contains(await ms.LookupAsync(key, mill.Session), i => i.Id == id && i.Display == text && i.IsActive);

        // Only the code repeats here; the name and role differ, yet the save is still refused.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => mill.MasterAsync("parties", ("code", "F1"), ("name", "Rao"), ("roles", new[] { "SUPPLIER" })));
        Assert.Equal("Code 'F1' is already used.", ex.Message);
    }

    [Fact]
    public async Task A_master_entry_is_checked_against_its_definition()
    {
        using var mill = await Mill.StartAsync();
        // Saves one entry and returns the refusal's text, failing the test if the save goes
        // through.
        async Task<string> Refused(string key, params (string, object?)[] values) =>
            (await Assert.ThrowsAsync<BusinessRuleException>(() => mill.MasterAsync(key, values))).Message;
        (string, object?) farmer = ("roles", new[] { "FARMER" }), x = ("name", "X");

        // Each message joins the field's label to the rule it broke, so the wording follows the
        // master's definition.
        Assert.Equal("Party name is required.", await Refused("parties", farmer));
        Assert.Equal("Party type is required.", await Refused("parties", x, ("roles", Array.Empty<string>())));
        Assert.Equal("Party type: 'KING' is not one of the choices.", await Refused("parties", x, ("roles", new[] { "KING" })));
        Assert.Equal("State code can have at most 2 characters.", await Refused("parties", x, farmer, ("state_code", "366")));
        Assert.Equal("Credit days must be between 0 and 365.", await Refused("parties", x, farmer, ("credit_days", 400)));
        Assert.Equal("Enter only the last 4 digits of the Aadhaar number.", await Refused("parties", x, farmer, ("aadhaar_last4", "12345")));
        Assert.Equal("Type: 'MILL' is not one of the choices.", await Refused("machines", ("code", "M1"), ("name", "Gin 1"), ("machine_type", "MILL")));
        (string, object?)[] day = [("name", "Day"), ("start_time", "08:00"), ("end_time", "20:00")];
        // The first save succeeds; the identical second one is refused because shift names must be
        // unique.
        await mill.MasterAsync("shifts", day);
        Assert.Equal("Shift name 'Day' is already used.", await Refused("shifts", day));

        // A blank code is given the next one of the master's series, and the roles go to the child table.
        var id = await mill.MasterAsync("parties", ("name", "Broker Babu"), ("roles", new[] { "BROKER", "SUPPLIER" }), ("broker_commission_bp", 1.5m));
        await using var c = await mill.Get<SqliteConnectionFactory>().OpenAsync();
        var row = await c.QuerySingleAsync<(string Code, long Bp)>("SELECT code, broker_commission_bp FROM parties WHERE id = @id", new { id });
        // With no code given, the party gets P00001, the first code of its series. The 1.5 %
        // commission is stored as 150, a whole number of basis points.
        Assert.Equal(("P00001", 150L), row);
        // Ordering by role keeps the comparison independent of insert order.
        Assert.Equal(["BROKER", "SUPPLIER"], await c.QueryAsync<string>("SELECT role FROM party_roles WHERE party_id = @id ORDER BY role", new { id }));
    }

    [Fact]
    public async Task A_keyed_in_bill_is_numbered_priced_stocked_and_posted_with_a_cash_advance()
    {
        using var mill = await Mill.StartAsync();
        var svc = mill.Get<SysalorPurchaseService>();
        var supplier = await mill.PartyAsync("Ramaiah", "FARMER");
        var godown = await mill.GodownAsync("G1");
        // The advance needs an account to pay from, so the active cash account is picked.
        var cash = (await mill.Get<AccountsService>().ListAccountsAsync(mill.Session)).Single(a => a.Kind == "CASH" && a.IsActive);
        var rules = await svc.CurrentRulesAsync(mill.Session);
        var input = Bill(supplier, godown, await mill.ItemAsync("Sysalor")) with { Advance = 10_000m, AdvanceAccountId = cash.Id };

        var preview = await svc.PreviewAsync(mill.Session, input, input.GrossKg);
        var bill = await svc.SaveAsync(mill.Session, input);

        // The expected result is recomputed from the same input and the current rules, converted
        // the way the calculation takes them: percents to basis points, kg per quintal to grams,
        // and the 5,000 kg gross to 5,000,000 g.
        var expected = SysalorCalc.Compute(SysalorPurchaseService.ToCalcInput(input, 5_000_000, rules.MoistureMode,
            BasisPoints.FromPercent(rules.MoistureLimitPercent).Value, Weight.FromKg(rules.MoistureKgPerQtl).Grams, BasisPoints.FromPercent(rules.MoistureRatePercent).Value));
        Assert.Equal(expected, preview);
        // Worked through: 5,000 kg less 50 kg of bags is 4,950 kg. 12 % moisture is 4 % over the
        // limit, and 4 × 1 kg on each of 49.5 quintals is 198 kg. That leaves 4,950 − 198 = 4,752
        // kg.
        Assert.Equal(4_752_000, expected.NetG);           // 5,000 kg − 50 bags × 1 kg − 4 % over the limit × 1 kg/qtl
        Assert.Matches(@"^KP/\d\d-\d\d/00001$", bill.BillNo);
        Assert.Equal((expected.NetG, expected.AmountP, expected.PayableP, expected.RoundOffP), (bill.NetG, bill.AmountP, bill.PayableP, bill.RoundOffP));
        // Money is held in paise, so the ₹10,000 advance is 1,000,000, and the balance is the
        // payable less the advance.
        Assert.Equal((1_000_000L, "Cash", expected.PayableP - 1_000_000), (bill.AdvanceP, bill.AdvanceAccountName, bill.BalanceP));

        // The lot ginning takes: the bill's net in the godown.
        var lot = Assert.Single(await mill.Get<GinningService>().AvailableLotsAsync(mill.Session));
        // Ginning sees the bill as one lot numbered with the bill number, in the bill's godown,
        // holding the net weight in kg.
        Assert.Equal((bill.BillNo, godown, new Weight(bill.NetG).Kg), (lot.BatchNo, lot.GodownId, lot.Kg));
        var (dr, cr, status) = await VoucherAsync(mill, bill.Id);
        // The voucher balances, with total debit equal to total credit, and it is posted.
        Assert.Equal((dr, "POSTED"), (cr, status));
        // Only a positive round-off adds to the debit side; a negative one adds nothing here.
        Assert.Equal(bill.AmountP - bill.QualityDeductionP + Math.Max(bill.RoundOffP, 0) + bill.AdvanceP, dr);
    }

    [Fact]
    public async Task A_bill_against_a_weighment_takes_its_net_and_leaves_the_pending_list()
    {
        using var mill = await Mill.StartAsync();
        var svc = mill.Get<SysalorPurchaseService>();
        var supplier = await mill.MasterAsync("parties", ("name", "Ramaiah"), ("roles", new[] { "FARMER" }), ("village", "Adoni"), ("phone", "9876543210"));
        var broker = await mill.PartyAsync("Babu", "BROKER");
        var item = await mill.ItemAsync("Sysalor");
        var variety = await mill.MasterAsync("varieties", ("kind", "COTTON"), ("code", "DCH"), ("name", "DCH-32"));
        var grade = await mill.MasterAsync("grades", ("applies_to", "SYSALOR"), ("name", "FAQ"));
        // A 6,250 kg inward-purchase weighment with 60 bags, not yet billed, is what the pending
        // list offers.
        var w = await mill.WeighmentAsync("INWARD_PURCHASE", "AP21X1234", 6_250m, supplier, itemId: item, bags: 60);

        var pending = Assert.Single(await svc.ListPendingWeighmentsAsync(mill.Session));
        Assert.Equal((w, "AP21X1234", supplier, 60, 6_250m), (pending.WeighmentId, pending.VehicleNumber, pending.PartyId, pending.Bags, pending.NetKg));
        // Gross is left at 0 kg because the weighment supplies the weight.
        var input = Bill(supplier, await mill.GodownAsync("G1"), item, kg: 0m, weighment: w) with
            { BrokerId = broker, BrokerCommissionPercent = 1m, VarietyId = variety, GradeId = grade, Remarks = "first lorry" };
        // The saved bill takes the weighment's 6,250 kg as a 6,250,000 g gross, along with its
        // vehicle and slip.
        var bill = await svc.SaveAsync(mill.Session, input);

        // What the printed bill shows comes back with it.
        Assert.Equal((6_250_000L, "AP21X1234", pending.SlipNo), (bill.GrossG, bill.VehicleNumber, bill.SlipNo));
        Assert.Equal(("Ramaiah", "Adoni", "9876543210", "Babu"), (bill.SupplierName, bill.SupplierVillage, bill.SupplierPhone, bill.BrokerName));
        Assert.Equal(("Sysalor", "DCH-32", "FAQ", "Godown G1", "first lorry"), (bill.ItemName, bill.VarietyName, bill.GradeName, bill.GodownName, bill.Remarks));
        Assert.NotNull(bill.SeasonName);
        // The 1 % commission is the amount in paise divided by 100, and the bill's figure must
        // match it exactly.
        Assert.Equal(bill.AmountP / 100, bill.BrokerCommissionP);
        // A billed weighment drops off the pending list.
        Assert.Empty(await svc.ListPendingWeighmentsAsync(mill.Session));

        // Saving the same input again would make a second bill for the weighment, so it is refused
        // with a message naming the bill that holds it.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, input));
        Assert.Equal($"This weighment is already billed in {bill.BillNo}.", ex.Message);
    }

    [Fact]
    public async Task A_stale_edit_is_refused_and_a_cancelled_bill_frees_its_weighment()
    {
        using var mill = await Mill.StartAsync();
        var svc = mill.Get<SysalorPurchaseService>();
        var supplier = await mill.PartyAsync("Ramaiah", "FARMER");
        var w = await mill.WeighmentAsync("INWARD_PURCHASE", "AP21X1234", 6_250m, supplier);
        var input = Bill(supplier, await mill.GodownAsync("G1"), await mill.ItemAsync("Sysalor"), weighment: w);
        var saved = await svc.SaveAsync(mill.Session, input);

        // An edit carries the row version it read. The save keeps the bill number, raises the
        // version by one and stores ₹7,200 as 720,000 paise.
        var edited = await svc.SaveAsync(mill.Session, input with { Id = saved.Id, RowVersion = saved.RowVersion, RatePerQtl = 7_200m });
        Assert.Equal((saved.BillNo, saved.RowVersion + 1, 720_000L), (edited.BillNo, edited.RowVersion, edited.RateP));
        // This edit still carries the old version, so the save sees a conflict and refuses it.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() =>
            svc.SaveAsync(mill.Session, input with { Id = saved.Id, RowVersion = saved.RowVersion, RatePerQtl = 7_100m }));
        Assert.Equal("This bill was changed by someone else. Please reload and try again.", ex.Message);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The list is filtered by bill date, so only today's range returns the edited bill.
        Assert.Equal(edited, Assert.Single(await svc.ListAsync(mill.Session, today, today)));
        Assert.Empty(await svc.ListAsync(mill.Session, today.AddDays(1), today.AddDays(30)));

        await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(mill.Session, saved.Id, " "));
        await svc.CancelAsync(mill.Session, saved.Id, "wrong farmer");
        var cancelled = await svc.GetAsync(mill.Session, saved.Id);
        Assert.Equal(("CANCELLED", "wrong farmer"), (cancelled!.Status, cancelled.CancelReason));
        // Cancelling undoes what the save did: the weighment is pending again, the lot is gone
        // from ginning and the voucher is marked cancelled.
        Assert.Equal(w, Assert.Single(await svc.ListPendingWeighmentsAsync(mill.Session)).WeighmentId);
        Assert.Empty(await mill.Get<GinningService>().AvailableLotsAsync(mill.Session));
        Assert.Equal("CANCELLED", (await VoucherAsync(mill, saved.Id)).Status);
        Assert.Equal("This bill is already cancelled.",
            (await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(mill.Session, saved.Id, "again"))).Message);
    }

    [Fact]
    public async Task An_edit_moving_a_partly_ginned_lot_to_another_godown_is_refused()
    {
        using var mill = await Mill.StartAsync();
        var svc = mill.Get<SysalorPurchaseService>();
        var input = Bill(await mill.PartyAsync("Ramaiah", "FARMER"), await mill.GodownAsync("MAIN"), await mill.ItemAsync("Sysalor"));
        var bill = await svc.SaveAsync(mill.Session, input);
        var lot = Assert.Single(await mill.SysalorLotsAsync());
        // Gins 1,000 kg out of the lot into 340 kg of lint in the same godown, so part of the lot
        // is used up in MAIN.
        await mill.Get<GinningService>().SaveAsync(mill.Session, new GinningInput(0, 0, null, null, null, null, null,
            [new(lot.BatchId, lot.GodownId, 1_000m, 0)], [new(await mill.ItemAsync("Cotton lint"), lot.GodownId, 340m, 0)]));

        var yard = await mill.GodownAsync("YARD");
        // Moving the bill to YARD would take its whole net out of MAIN, where 1,000 kg of it has
        // already been ginned. The lot there would fall 1,000 kg below zero, so the edit is
        // refused.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() =>
            svc.SaveAsync(mill.Session, input with { Id = bill.Id, RowVersion = bill.RowVersion, GodownId = yard }));
        Assert.Equal($"Lot {bill.BillNo} would go below zero by {Weight.FromKg(1_000m)}.", ex.Message);
    }

    [Fact]
    public async Task A_bill_is_refused_on_the_rules_the_service_checks()
    {
        using var mill = await Mill.StartAsync();
        var svc = mill.Get<SysalorPurchaseService>();
        var input = Bill(await mill.PartyAsync("Ramaiah", "FARMER"), await mill.GodownAsync("G1"), await mill.ItemAsync("Sysalor"));
        var cash = (await mill.Get<AccountsService>().ListAccountsAsync(mill.Session)).Single(a => a.SystemKey == "CASH").Id;
        async Task<string> Refused(SysalorPurchaseInput r) => (await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(mill.Session, r))).Message;

        // 50.5 % is just past the allowed upper bound of 50 %.
        Assert.Equal("Moisture must be between 0 and 50 %.", await Refused(input with { MoisturePercent = 50.5m }));
        // A commission percent with no broker chosen is refused.
        Assert.Equal("Select the broker for the commission.", await Refused(input with { BrokerCommissionPercent = 1m }));
        // A ₹10,00,000 advance is far above the payable on this 5,000 kg bill at ₹7,000 per
        // quintal.
        Assert.Equal("The advance is more than the amount payable on this bill.", await Refused(input with { Advance = 1_000_000m, AdvanceAccountId = cash }));
        // Cotton seed is not a sysalor item, so it is refused on a sysalor purchase bill.
        Assert.Equal("A sysalor purchase bill is for a Sysalor item. Choose the sysalor item.", await Refused(input with { ItemId = await mill.ItemAsync("Cotton seed") }));
    }
}
