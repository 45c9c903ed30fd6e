using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Ginning;
using IxraLin.Services.JobWork;
using IxraLin.Services.Masters;
using IxraLin.Services.Sales;

namespace IxraLin.Tests;

public class SalesTests
{
    /// <summary>Own lint bales and seed from ginning and pressing; lint is taxed at 5 %, seed at 0 %.</summary>
    private sealed record Stock(Mill Mill, long Godown, long Customer, long Lint, long Seed, BalePressing Pressing) : IDisposable
    {
        public void Dispose() => Mill.Dispose();
    }

    /// <summary>
    /// 3,000 kg is ginned into 1,020 kg of lint and 1,900 kg of seed, and the lint is pressed into
    /// three bales.
    /// </summary>
    private static async Task<Stock> StockAsync()
    {
        var mill = await Mill.StartAsync();
        var g = await mill.GodownAsync("G1");
        await mill.PurchaseAsync(g, 3000m);
        var batch = await mill.GinAsync(await mill.SysalorLotsAsync(), 1020m, 1900m);
        var pressing = await mill.PressAsync(batch, 3);
        var lint = await mill.ItemAsync("Cotton lint");
        var gst5 = (await mill.Get<MasterService>().LookupAsync("taxes", mill.Session)).Single(t => t.Display == "GST 5%").Id;
        await mill.EditAsync("items", lint, ("hsn_code", "5201"), ("tax_id", gst5));
        return new(mill, g, await mill.PartyAsync("Guntur Spinners", "CUSTOMER"), lint, await mill.ItemAsync("Cotton seed"), pressing);
    }

    /// <summary>The invoice's posted voucher lines: account key (else PARTY), debit less credit.</summary>
    private static async Task<List<(string, long)>> VoucherAsync(Mill mill, long invoiceId)
    {
        await using var c = await mill.Get<SqliteConnectionFactory>().OpenAsync();
        // Only POSTED vouchers are read, so a cancelled invoice returns no lines. Amounts are
        // debit minus credit, in line order.
        return (await c.QueryAsync<(string, long)>(
            "SELECT COALESCE(a.system_key, 'PARTY'), vl.debit_p - vl.credit_p FROM vouchers v JOIN voucher_lines vl ON vl.voucher_id = v.id " +
            "JOIN accounts a ON a.id = vl.account_id WHERE v.source_doc_type = 'SALES' AND v.source_doc_id = @invoiceId AND v.status = 'POSTED' ORDER BY vl.id",
            new { invoiceId })).ToList();
    }

    /// <summary>
    /// The vehicle is entered loosely as "ap 21-x 9" and stored as AP21X9.
    /// </summary>
    private static SalesInvoiceInput Invoice(long customer, params SalesLineInput[] lines) =>
        new(0, 0, customer, null, "ap 21-x 9", null, lines);

    [Fact]
    public async Task Pending_dispatches_are_completed_sales_weighments_not_yet_invoiced()
    {
        using var mill = await Mill.StartAsync();
        var customer = await mill.PartyAsync("Guntur Spinners", "CUSTOMER");
        var w = await mill.WeighmentAsync("OUTWARD_SALES", "AP21X9", 1500m, customer, itemId: await mill.ItemAsync("Cotton seed"), bags: 20);
        // An inward purchase slip is not a dispatch, so it stays out of the list.
        await mill.WeighmentAsync("INWARD_PURCHASE", "AP21X8", 900m, customer);
        var d = Assert.Single(await mill.Get<SalesService>().ListPendingDispatchesAsync(mill.Session));
        Assert.Equal((w, "AP21X9", customer, "Guntur Spinners", 20, 1500m), (d.WeighmentId, d.VehicleNumber, d.PartyId, d.PartyName, d.Bags, d.NetKg));
    }

    [Fact]
    public async Task Saleable_stock_is_own_loose_stock_by_godown_and_leaves_bales_out()
    {
        using var s = await StockAsync();
        var g2 = await s.Mill.GodownAsync("G2");
        await s.Mill.PurchaseAsync(g2, 800m);
        // A job work party's sysalor is not ours to sell.
        await s.Mill.Get<JobWorkService>().SaveReceiptAsync(s.Mill.Session, new JobReceiptInput(0, 0, await s.Mill.PartyAsync("Ramu", "JOBWORK"),
            null, "AP21X1", g2, await s.Mill.ItemAsync("Sysalor"), null, 40, 2000m, 8m, null));
        var stock = await s.Mill.Get<SalesService>().SaleableStockAsync(s.Mill.Session);
        // Lint is all in bales and left out. Job work sysalor is left out. Seed in G1 comes first,
        // then the 800 kg purchase in G2.
        Assert.Equal([(s.Seed, s.Godown, 1900m), (await s.Mill.ItemAsync("Sysalor"), g2, 800m)], stock.Select(x => (x.ItemId, x.GodownId, x.Kg)));
    }

    [Fact]
    public async Task A_quote_splits_GST_by_the_customers_state_and_rounds_to_the_rupee()
    {
        using var s = await StockAsync();
        var svc = s.Mill.Get<SalesService>();
        // 333.333 kg at ₹ 17,000 / qtl = ₹ 56,666.61; 5 % GST = 2,833.33.
        SalesLineInput[] lines = [new(s.Lint, null, s.Godown, 0, 333.333m, 17000m)];
        var (inter, state, tax) = await svc.QuoteAsync(s.Mill.Session, s.Customer, lines);
        Assert.Equal((false, "36"), (inter, state));
        // CGST and SGST are 1,416.665 each, rounded to 1,416.67. 56,666.61 + 2,833.34 = 59,499.95,
        // and 5 paise makes 59,500.
        Assert.Equal((5666661L, 141667L, 141667L, 0L, 5L, 5950000L), (tax.TaxableP, tax.CgstP, tax.SgstP, tax.IgstP, tax.RoundOffP, tax.TotalP));
        // The customer's GSTIN and state code corrected to another state's on the Masters page.
        await s.Mill.EditAsync("parties", s.Customer, ("state_code", "33"), ("gstin", "33AABCS1234F1Z5"));
        (inter, state, tax) = await svc.QuoteAsync(s.Mill.Session, s.Customer, lines);
        Assert.Equal((true, "33"), (inter, state));
        // The IGST of 2,833.33 gives 59,499.94, and 6 paise rounds it up to the same total.
        Assert.Equal((5666661L, 0L, 0L, 283333L, 6L, 5950000L), (tax.TaxableP, tax.CgstP, tax.SgstP, tax.IgstP, tax.RoundOffP, tax.TotalP));
    }

    [Fact]
    public async Task An_invoice_of_loose_seed_issues_it_FIFO_and_posts_the_customer()
    {
        using var s = await StockAsync();
        // A second lot adds 600 kg of seed, so 2,500 kg is in stock before the sale.
        await s.Mill.PurchaseAsync(s.Godown, 1000m);
        await s.Mill.GinAsync(await s.Mill.SysalorLotsAsync(), 340m, 600m);
        var inv = await s.Mill.Get<SalesService>().SaveAsync(s.Mill.Session,
            Invoice(s.Customer, new SalesLineInput(s.Seed, null, s.Godown, 10, 2000m, 2100m)));
        Assert.Matches(@"^SI/\d\d-\d\d/00001$", inv.InvoiceNo);
        // 20 qtl at ₹2,100 is ₹42,000. Seed carries no GST.
        Assert.Equal(("POSTED", "AP21X9", 4200000L, 0L, 4200000L), (inv.Status, inv.VehicleNumber, inv.TaxableP, inv.CgstP + inv.SgstP + inv.IgstP, inv.TotalP));
        var line = Assert.Single(inv.Lines);
        // FIFO: all 1900 kg of the first seed lot, then 100 of the second.
        Assert.Matches(@"^GB/\d\d-\d\d/00001-2, GB/\d\d-\d\d/00002-2$", line.Lots);
        Assert.Equal((2000000L, 10, false), (line.QtyG, line.Bags, line.IsBales));
        // 2,500 − 2,000 leaves 500 kg.
        Assert.Contains((s.Seed, 500m), (await s.Mill.Get<SalesService>().SaleableStockAsync(s.Mill.Session)).Select(x => (x.ItemId, x.Kg)));
        // The customer is debited and sales is credited.
        Assert.Equal([("PARTY", 4200000L), ("SALES", -4200000L)], await VoucherAsync(s.Mill, inv.Id));
    }

    [Fact]
    public async Task Own_bales_sell_at_the_candy_rate_and_leave_bale_stock()
    {
        using var s = await StockAsync();
        var bales = await s.Mill.Get<BaleService>().StockAsync(s.Mill.Session);
        var sold = bales.Take(2).ToList();
        var inv = await s.Mill.Get<SalesService>().SaveAsync(s.Mill.Session, Invoice(s.Customer,
            new SalesLineInput(s.Lint, null, s.Godown, 0, 0m, 56000m, sold.Select(b => b.BaleId).ToList(), 355.62m)));
        var line = Assert.Single(inv.Lines);
        Assert.Equal((2, 680000L, 355620L, string.Join(", ", sold.Select(b => b.BaleNo)), "5201"), (line.Bags, line.QtyG, line.RateBasisG, line.BaleNos, line.HsnCode));
        // 680 kg at ₹ 56,000 / candy of 355.62 kg = ₹ 1,07,080.59; 2.5 % + 2.5 %; 39 paise round-off.
        Assert.Equal((10708059L, 267701L, 267701L, 11243500L), (inv.TaxableP, inv.CgstP, inv.SgstP, inv.TotalP));
        // Only the third bale is left in stock.
        Assert.Equal([bales[2].BaleId], (await s.Mill.Get<BaleService>().StockAsync(s.Mill.Session)).Select(b => b.BaleId));
    }

    [Fact]
    public async Task An_invoice_against_a_dispatch_takes_its_vehicle_and_holds_the_weighment()
    {
        using var s = await StockAsync();
        var svc = s.Mill.Get<SalesService>();
        var buyer = await s.Mill.PartyAsync("Salem Mills", "CUSTOMER", "33");
        var w = await s.Mill.WeighmentAsync("OUTWARD_SALES", "TS09UB1234", 500m, buyer, itemId: s.Seed, bags: 5);
        // The transporter name should come back trimmed and the transporter ID upper-cased.
        var eway = new EwayInfo("123456789012", new DateOnly(2026, 12, 1), " Sri Ram Roadways ", "36aabcs1234f1z5", null, 420);
        var inv = await svc.SaveAsync(s.Mill.Session, Invoice(buyer, new SalesLineInput(s.Seed, null, s.Godown, 5, 500m, 3500m)) with { WeighmentId = w, Eway = eway });
        // The slip number is "W" followed by the weighment id. A buyer in state 33 makes the sale
        // inter-state.
        Assert.Equal((w, "TS09UB1234", "W" + inv.WeighmentId, true, "33"), (inv.WeighmentId, inv.VehicleNumber, inv.SlipNo, inv.InterState, inv.PlaceOfSupply));
        Assert.Equal(eway with { TransporterName = "Sri Ram Roadways", TransporterId = "36AABCS1234F1Z5" }, inv.Eway);
        Assert.True(inv.Eway!.Any);
        Assert.Empty(await svc.ListPendingDispatchesAsync(s.Mill.Session));
        // A second invoice against the same weighment is refused.
        var again = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(s.Mill.Session,
            Invoice(buyer, new SalesLineInput(s.Seed, null, s.Godown, 5, 100m, 3500m)) with { WeighmentId = w }));
        Assert.Equal($"This weighment is already invoiced in {inv.InvoiceNo}.", again.Message);
    }

    [Fact]
    public async Task Invoices_list_load_edit_and_cancel_with_the_stock_and_bales_coming_back()
    {
        using var s = await StockAsync();
        var svc = s.Mill.Get<SalesService>();
        var bale = (await s.Mill.Get<BaleService>().StockAsync(s.Mill.Session))[0];
        var inv = await svc.SaveAsync(s.Mill.Session, Invoice(s.Customer,
            new SalesLineInput(s.Seed, null, s.Godown, 0, 1000m, 3500m), new SalesLineInput(s.Lint, null, s.Godown, 0, 0m, 17000m, [bale.BaleId])));
        var today = DateOnly.FromDateTime(DateTime.Today);
        Assert.Equal([inv.Id], (await svc.ListAsync(s.Mill.Session, today, today)).Select(i => i.Id));
        // Lines is replaced with the saved list so the remaining fields are compared by value.
        Assert.Equal(inv, (await svc.GetAsync(s.Mill.Session, inv.Id))! with { Lines = inv.Lines });

        // An edit sends the saved row version and keeps the number.
        var edit = Invoice(s.Customer, new SalesLineInput(s.Seed, null, s.Godown, 0, 1500m, 3500m),
            new SalesLineInput(s.Lint, null, s.Godown, 0, 0m, 17000m, [bale.BaleId])) with { Id = inv.Id, RowVersion = inv.RowVersion, Remarks = "more seed" };
        // Passing the invoice id leaves its own issue out, so the edit sees the full 1,900 kg.
        Assert.Equal(1900m, (await svc.SaleableStockAsync(s.Mill.Session, inv.Id)).Single().Kg);
        var edited = await svc.SaveAsync(s.Mill.Session, edit);
        Assert.Equal((inv.InvoiceNo, inv.RowVersion + 1, 1500000L, "more seed"), (edited.InvoiceNo, edited.RowVersion, edited.Lines[0].QtyG, edited.Remarks));
        // 1,900 − 1,500 = 400 kg.
        Assert.Equal(400m, (await svc.SaleableStockAsync(s.Mill.Session)).Single().Kg);
        // The same edit sent again carries a row version that is now stale.
        var stale = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(s.Mill.Session, edit));
        Assert.Contains("changed by someone else", stale.Message);

        await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(s.Mill.Session, inv.Id, " "));
        await svc.CancelAsync(s.Mill.Session, inv.Id, "Buyer refused the load");
        var cancelled = (await svc.GetAsync(s.Mill.Session, inv.Id))!;
        // A cancelled invoice keeps its lines.
        Assert.Equal(("CANCELLED", "Buyer refused the load", 2), (cancelled.Status, cancelled.CancelReason, cancelled.Lines.Count));
        Assert.Equal(1900m, (await svc.SaleableStockAsync(s.Mill.Session)).Single().Kg);
        Assert.Contains(bale.BaleId, (await s.Mill.Get<BaleService>().StockAsync(s.Mill.Session)).Select(b => b.BaleId));
        Assert.Empty(await VoucherAsync(s.Mill, inv.Id));
        var twice = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.CancelAsync(s.Mill.Session, inv.Id, "again"));
        Assert.Equal("This invoice is already cancelled.", twice.Message);
    }

    [Fact]
    public async Task More_kg_than_the_free_stock_and_a_bale_already_sold_are_refused()
    {
        using var s = await StockAsync();
        var svc = s.Mill.Get<SalesService>();
        var over = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(s.Mill.Session,
            Invoice(s.Customer, new SalesLineInput(s.Seed, null, s.Godown, 0, 1900.5m, 3500m))));
        // Even 0.5 kg over the free stock is refused.
        Assert.Equal("Line 1: only 1900 kg of Cotton seed is in stock in this godown; 1900.5 kg entered.", over.Message);
        var eway = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(s.Mill.Session,
            Invoice(s.Customer, new SalesLineInput(s.Seed, null, s.Godown, 0, 10m, 3500m)) with { Eway = new("EWB-1", null, null, null, null, null) }));
        // The e-way bill number must be 12 digits.
        Assert.Equal("The e-way bill number has 12 digits.", eway.Message);
        var bale = s.Pressing.Bales[0];
        await svc.SaveAsync(s.Mill.Session, Invoice(s.Customer, new SalesLineInput(s.Lint, null, s.Godown, 0, 0m, 17000m, [bale.Id])));
        var sold = await Assert.ThrowsAsync<BusinessRuleException>(() => svc.SaveAsync(s.Mill.Session,
            Invoice(s.Customer, new SalesLineInput(s.Lint, null, s.Godown, 0, 0m, 17000m, [bale.Id]))));
        Assert.Equal($"Bale {bale.BaleNo} is not in stock in this godown.", sold.Message);
        // The refused saves left nothing behind; only the one bale invoice exists.
        Assert.Single(await svc.ListAsync(s.Mill.Session, DateOnly.MinValue, DateOnly.MaxValue));
    }
}
