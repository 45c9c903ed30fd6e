/*
 * Builds one day of mill work through the services and checks the dashboard and every report
 * against it. BooksAsync enters an own purchase, a job-work receipt and an agency arrival, gins
 * all three, presses the own lint into bales, makes one sale and leaves four weighments open. It
 * returns the ids the tests read back. The dashboard test checks each panel's figures, and the
 * report test runs the whole catalog over the last 30 days and traces the registers, trial balance
 * and ledger back to those entries.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Agency;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;
using IxraLin.Services.Purchase;
using IxraLin.Services.Reports;
using IxraLin.Services.Sales;

namespace IxraLin.Tests;

public class ReportTests
{
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>A day of the mill entered through its services: one own purchase with hamali, brokerage and a cash advance,
    /// own, job work and agency sysalor ginned, own lint pressed into three bales, one bale and seed sold, and a slip of
    /// each kind still waiting for its document.</summary>
    private sealed record Books(Mill Mill, long Supplier, long Cash, SysalorPurchase Bill, SalesInvoice Invoice) : IDisposable
    {
        public void Dispose() => Mill.Dispose();
    }

    private static async Task<Books> BooksAsync()
    {
        var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        var sysalor = await mill.ItemAsync("Sysalor");
        var supplier = await mill.PartyAsync("Ramesh", "SUPPLIER");
        var broker = await mill.PartyAsync("Basha", "BROKER");
        // Accounts are synced before the account list is read for the cash account.
        await mill.Get<AccountsService>().SyncAsync();
        var cash = (await mill.Get<AccountsService>().ListAccountsAsync(mill.Session)).Single(a => a.Kind == "CASH").Id;
        // 30 qtl at ₹7,000 = ₹2,10,000, less ₹300 hamali; 1 % brokerage; ₹10,000 paid in cash with the bill.
        var bill = await mill.Get<SysalorPurchaseService>().SaveAsync(mill.Session, new SysalorPurchaseInput(0, 0, null, supplier, broker, g,
            sysalor, null, null, 30, 3000m, 0m, null, 7000m, 0m, Hamali: 300m, BrokerCommissionPercent: 1m, Advance: 10000m, AdvanceAccountId: cash));
        var jobParty = await mill.PartyAsync("Suresh", "JOBWORK");
        await mill.Get<JobWorkService>().SaveReceiptAsync(mill.Session, new JobReceiptInput(0, 0, jobParty, null, "AP21X2", g, sysalor, null, 40, 1500m, null, null));
        var agency = await mill.MasterAsync("agencies", ("code", "CCI1"), ("name", "CCI Adoni"), ("agency_type", "CCI"));
        await mill.Get<AgencyService>().SaveArrivalAsync(mill.Session, new AgencyArrivalInput(0, 0, agency, null, "AP21X3", "Ramaiah", "Adoni", null,
            g, sysalor, null, 40, 2500m, null, 7000m, null));

        // Each call gins the lots of one owner kind; only the own output is kept and pressed, into
        // three bales.
        var own = await mill.GinAsync(await mill.SysalorLotsAsync(), 1020m, 1900m);
        await mill.GinAsync(await mill.SysalorLotsAsync("JOBWORK"), 510m, 950m);
        await mill.GinAsync(await mill.SysalorLotsAsync("AGENCY"), 850m, 1600m);
        await mill.PressAsync(own, 3);

        var lint = await mill.ItemAsync("Cotton lint");
        // Gives lint an HSN code and the 5 % GST rate (500 basis points) directly in the table, so
        // its sale is taxed.
        await using (var c = await mill.Get<SqliteConnectionFactory>().OpenAsync())
            await c.ExecuteAsync("UPDATE items SET hsn_code = '5201', tax_id = (SELECT id FROM taxes WHERE gst_rate_bp = 500) WHERE id = @lint", new { lint });
        // Picks an own bale to sell.
        var bale = (await mill.Get<BaleService>().StockAsync(mill.Session)).First(b => b.OwnerKind == "OWN");
        // One 340 kg bale at ₹16,000/qtl (₹54,400 + 5 % GST) and 1,200 kg of seed at ₹3,500/qtl (₹42,000, no GST).
        var invoice = await mill.Get<SalesService>().SaveAsync(mill.Session, new SalesInvoiceInput(0, 0, await mill.PartyAsync("Guntur Spinners", "CUSTOMER"),
            null, "AP21X9", null, [new(await mill.ItemAsync("Cotton seed"), null, g, 0, 1200m, 3500m), new(lint, null, g, 0, 0m, 16000m, [bale.BaleId])]));

        // One weighment for each purpose is left without a document, so each pending count shows
        // one. The agency slip names the agency and no party, and the others name the supplier.
        foreach (var purpose in new[] { "INWARD_PURCHASE", "OUTWARD_SALES", "INWARD_JOBWORK", "INWARD_CCI" })
            await mill.WeighmentAsync(purpose, "TS07" + purpose[..3], 1000m, purpose == "INWARD_CCI" ? null : supplier, purpose == "INWARD_CCI" ? agency : null);
        return new(mill, supplier, cash, bill, invoice);
    }

    [Fact]
    public async Task The_dashboard_shows_the_days_and_months_work_money_stock_and_bales()
    {
        using var b = await BooksAsync();
        var d = await b.Mill.Get<DashboardService>().GetAsync(b.Mill.Session);

        // Ginned 30 + 15 + 25 qtl; lint 10.2 + 5.1 + 8.5 qtl, seed 19 + 9.5 + 16 qtl.
        Assert.Equal(new DashToday(0, 4, 40m, 1, 30m, 209700m, 1, 15.4m, 99120m, 70m, 23.8m, 44.5m), d.Today);
        Assert.Equal(new DashMonth(30m, 209700m, 15.4m, 99120m, 70m, 34.00m, 63.57m, 3), d.Month);
        Assert.Equal(new DashPending(1, 1, 1, 1, 1, 1), d.Pending);
        // The advance left the cash; the supplier is owed ₹1,99,700 and the broker ₹2,100.
        Assert.Equal(new DashMoney(-10000m, 0m, 99120m, 201800m), d.Money);
        // Two 340 kg bales remain after one is sold, which makes 6.8 quintals of lint.
        Assert.Equal([new("Lint", 6.8m, 2), new("Cotton seed", 7m, 0)], d.Stock);
        Assert.Equal([new("Job work parties", 14.6m, 0), new("CCI / agency", 24.5m, 0)], d.Held!);
        Assert.Equal(new DashBales(3, 10.2m, 2, 6.8m, 0, 0), d.Bales);
        Assert.Equal([new("CCI Adoni", 25m, 25m, 0m, 100m)], d.Agencies);
        // The seven days run from six days ago to today, and only today has non-zero figures.
        Assert.Equal(Enumerable.Range(-6, 7).Select(i => new DashDay(Today.AddDays(i), 0m, 0m, 0m)).SkipLast(1)
            .Append(new DashDay(Today, 30m, 15.4m, 70m)), d.Days);
    }

    [Fact]
    public async Task Every_report_runs_on_the_books_and_the_registers_trial_balance_and_bale_stock_match()
    {
        using var b = await BooksAsync();
        var svc = b.Mill.Get<ReportService>();
        var supplierAccount = (await b.Mill.Get<AccountsService>().ListAccountsAsync(b.Mill.Session)).Single(a => a.PartyId == b.Supplier).Id;
        var month = new ReportRequest(Today.AddDays(-30), Today, Today, supplierAccount);
        var run = new Dictionary<string, ReportResult>();
        foreach (var def in ReportService.Catalog)
        {
            // Each report gets the last 30 days, today as the as-on date, and the supplier's
            // account for the ledger.
            var r = run[def.Key] = await svc.RunAsync(b.Mill.Session, def.Key, month);
            Assert.NotEmpty(r.Columns);
            Assert.All(r.Rows, row => Assert.Equal(r.Columns.Count, row.Length));
        }
        // Only the job-work and agency bill registers may be empty, since no such bills are made.
        Assert.Empty(ReportService.Catalog.Where(def => run[def.Key].Rows.Count == 0 && def.Key is not ("jobwork_bills" or "agency_bills")).Select(def => def.Key));

        // Purchase register: sysalor kg, net qtl, rate, amount, deductions, payable, advance, balance.
        var p = Assert.Single(run["purchase"].Rows);
        // Takes columns 0, 2, 6 and 9 onward. The balance is the ₹2,09,700 payable less the
        // ₹10,000 advance.
        Assert.Equal([b.Bill.BillNo, "Ramesh", 3000m, 30m, 7000m, 210000m, 300m, 209700m, 10000m, 199700m], p.Where((_, i) => i is 0 or 2 or 6 or >= 9));
        // 1 % of the ₹2,10,000 amount is ₹2,100.
        Assert.Equal(2100m, Assert.Single(run["brokerage"].Rows)[5]);
        // Sales register: qty, taxable, CGST, SGST, IGST, total.
        var s = Assert.Single(run["sales"].Rows);
        // Quantity is 12 quintals of seed plus a 3.4 quintal bale. Taxable is ₹42,000 + ₹54,400 =
        // ₹96,400. The 5 % tax on the lint, split evenly, gives ₹1,360 each of CGST and SGST, for
        // a total of ₹99,120.
        Assert.Equal([b.Invoice.InvoiceNo, "Guntur Spinners", 15.4m, 96400m, 1360m, 1360m, 0m, 99120m], s.Where((_, i) => i is 0 or 2 or >= 6));
        // Bale stock: the two own bales left in G1, valued at their share of the purchase cost.
        var bale = Assert.Single(run["bale_stock"].Rows);
        // Two bales of 340 kg make 680 kg, or 6.8 quintals.
        Assert.Equal(["—", "Godown G1", "Own", 2m, 680m, 6.8m], bale.Take(6));
        // Trial balance: every posted account as on today, and it agrees.
        var trial = run["trial"].Rows.ToDictionary(r => (string)r[0]!, r => ((decimal)r[2]!, (decimal)r[3]!));
        Assert.Equal((0m, 10000m), trial["Cash"]);
        Assert.Equal((0m, 199700m), trial["Ramesh"]);
        Assert.Equal((0m, 2100m), trial["Basha"]);
        Assert.Equal((99120m, 0m), trial["Guntur Spinners"]);
        Assert.Equal((0m, 96400m), trial["Sales"]);
        // The trial balance's debit and credit totals agree.
        Assert.Equal(run["trial"].Totals![2], run["trial"].Totals![3]);
        Assert.Equal("199700.00 Cr", run["ledger"].Totals![6]);

        Assert.Equal("Unknown report.", (await Assert.ThrowsAsync<BusinessRuleException>(() => svc.RunAsync(b.Mill.Session, "profit", month))).Message);
        Assert.Equal("'From' date is after the 'To' date.", (await Assert.ThrowsAsync<BusinessRuleException>(
            () => svc.RunAsync(b.Mill.Session, "sales", month with { From = Today.AddDays(1) }))).Message);
        // A session holding only SALES.VIEW is refused the purchase register, and the message
        // names the missing permission.
        var clerk = b.Mill.Session with { Permissions = ["SALES.VIEW"] };
        Assert.Contains("(PURCHASE.VIEW)", (await Assert.ThrowsAsync<BusinessRuleException>(() => svc.RunAsync(clerk, "purchase", month))).Message);
    }
}
