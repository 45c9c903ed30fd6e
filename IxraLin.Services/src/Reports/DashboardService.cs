/*
 * Builds the home dashboard for one session by running Dapper queries over a single SQLite
 * connection, scoped to the session's branch and, for accounts and agencies, its company. GetAsync
 * reads today's date once from the clock, formats it and the month start with DbFormat, and passes
 * the same connection and date strings into private static helpers. Each helper returns zero when
 * the caller lacks its permission. Stored integer weights (columns ending _g) and amounts (ending
 * _p) are turned into quintals and rupees only when the Dashboard record is built.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Reports;

/// <summary>
/// The home dashboard read model. Every figure is a live query (nothing stored)
/// and most are gated by the session's permissions, so a user sees only what
/// their role can see. The client just renders.
/// </summary>
public class DashboardService
{
    private readonly SqliteConnectionFactory _db;
    private readonly IClock _clock;

    public DashboardService(SqliteConnectionFactory db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Convert the raw integer weight and amount through Weight and Money, so unit rules live in
    /// those types and every figure here is converted the same way.
    /// </summary>
    private static decimal Qtl(long g) => new Weight(g).Quintals;
    private static decimal Rs(long p) => new Money(p).Rupees;

    public virtual async Task<Dashboard> GetAsync(SessionInfo s)
    {
        // Every section below runs its queries one after another on this connection, which is
        // disposed when GetAsync returns.
        await using var c = await _db.OpenAsync();
        var today = _clock.Today;
        // If today is the 17th, monthStart is the 1st and the month window covers 17 days
        // inclusive, since every range query uses BETWEEN.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var t = DbFormat.Date(today);
        var from = DbFormat.Date(monthStart);
        var b = s.BranchId;

        // ---- today ----
        var gateOpen = s.Has("GATE.ENTRY") || s.Has("WEIGHMENT.CAPTURE")
            ? await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM gate_entries WHERE branch_id = @b AND status = 'OPEN'", new { b })
            : 0;
        // Unlike the other figures, this weighbridge count has no permission check, so every
        // session sees it; COALESCE keeps the sum at 0 on a day with no completed weighments.
        var wb = await c.QuerySingleAsync<(long c, long g)>(
            "SELECT COUNT(*), COALESCE(SUM(net_g), 0) FROM weighments WHERE branch_id = @b AND status = 'COMPLETED' AND business_date = @t", new { b, t });
        var canPurchase = s.Has("PURCHASE.VIEW");
        var canSales = s.Has("SALES.VIEW");
        var canCci = s.Has("AGENCY.VIEW");
        var canMilling = s.Has("GINNING.VIEW");
        // Passing t as both bounds makes the window just today.
        var p = await PurchaseBills(c, b, t, t, canPurchase);
        var sl = await SalesBills(c, b, t, t, canSales);
        var gin = await Milling(c, b, t, t, canMilling);
        var today0 = new DashToday(gateOpen,
            (int)wb.c, Qtl(wb.g),
            (int)p.c, Qtl(p.g), Rs(p.a),
            (int)sl.c, Qtl(sl.g), Rs(sl.a),
            Qtl(gin.input), Qtl(gin.lint), Qtl(gin.seed));

        // ---- month (only what the role can see) ----
        var canBales = s.Has("BALES.VIEW");
        // Month stays null when the session has none of the three view permissions, so the client
        // gets no month block rather than a block of zeros.
        DashMonth? month = null;
        if (canPurchase || canSales || canMilling)
        {
            // The helpers are still gated one by one, so a sales-only user gets zero purchase and
            // milling figures inside a non-null month.
            var mp = await PurchaseBills(c, b, from, t, canPurchase);
            var ms = await SalesBills(c, b, from, t, canSales);
            var mg = await Milling(c, b, from, t, canMilling);
            // Lint as a percentage of input, to two places: input 1000 and lint 340 gives 34.00.
            // With no input the yield is null rather than a division by zero.
            decimal? yield = mg.input > 0 ? Math.Round((decimal)mg.lint * 100m / mg.input, 2) : null;
            decimal? seedYield = mg.input > 0 ? Math.Round((decimal)mg.seed * 100m / mg.input, 2) : null;
            // Bales are gated separately, so without BALES.VIEW the month shows 0 bales even when
            // the other figures are filled.
            var mb = await BalesPressed(c, b, from, t, canBales);
            month = new DashMonth(Qtl(mp.g), Rs(mp.a), Qtl(ms.g), Rs(ms.a), Qtl(mg.input), yield, seedYield, (int)mb.c);
        }

        // ---- stock on hand by stream ----
        var stock = new List<DashStock>();
        var held = new List<DashStock>();
        if (s.Has("STOCK.VIEW"))
        {
            // Net in minus out over every movement of the branch, with no date limit, gives the
            // balance on hand per owner kind and item category.
            var rows = (await c.QueryAsync<(string o, string cat, long q, long b)>(
                "SELECT sb.owner_kind, i.category, SUM(m.qty_in_g - m.qty_out_g), SUM(m.bags_in - m.bags_out)\n" +
                "FROM stock_movements m JOIN items i ON i.id = m.item_id JOIN stock_batches sb ON sb.id = m.batch_id\n" +
                "WHERE m.branch_id = @b GROUP BY sb.owner_kind, i.category", new { b })).ToList();

            // Own stock, grouped by category below.
            var own = rows.Where(r => r.o == "OWN").Select(r => (r.cat, r.q, r.b)).ToList();

            // Job-work and agency stock sit apart, held for their owners.
            var owners = new[] { ("JOBWORK", "Job work parties"), ("AGENCY", "CCI / agency") };
            // Job-work entries come before agency entries, and an owner appears only when its net
            // weight is non-zero; its bag count is summed in a second pass over the same rows.
            foreach (var (owner, label) in owners)
            {
                var g = rows.Where(r => r.o == owner).Sum(r => r.q);
                if (g != 0) held.Add(new DashStock(label, Qtl(g), (int)rows.Where(r => r.o == owner).Sum(r => r.b)));
            }

            // Unknown categories merge into "Other". Zero-weight groups are dropped, and the rest
            // are sorted in process order: sysalor, lint, seed, waste, then other.
            var byCat = own.GroupBy(r => CategoryName(r.cat))
                .Select(g => new DashStock(g.Key, Qtl(g.Sum(r => r.q)), (int)g.Sum(r => r.b)))
                .Where(x => x.Qtl != 0)
                .OrderBy(x => x.Label switch { "Sysalor" => 0, "Lint" => 1, "Cotton seed" => 2, "Waste" => 3, _ => 4 });
            // Without STOCK.VIEW, both stock and held stay empty lists.
            stock = byCat.ToList();
        }

        // ---- money ----
        DashMoney? money = null;
        if (s.Has("ACCOUNTS.VIEW"))
        {
            // Each balance is the opening amount plus debits minus credits of posted vouchers
            // only. It is company-wide, unlike the branch-scoped sections.
            var accounts = (await c.QueryAsync<(string k, long bal)>(
                "SELECT a.kind, a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id\n" +
                "                                       WHERE l.account_id = a.id AND v.status = 'POSTED'), 0)\n" +
                "FROM accounts a WHERE a.company_id = @c AND a.kind IN ('CASH','BANK','PARTY')", new { c = s.CompanyId })).ToList();
            var cash = Rs(accounts.Where(x => x.k == "CASH").Sum(x => x.bal));
            var bank = Rs(accounts.Where(x => x.k == "BANK").Sum(x => x.bal));
            // Party accounts split by sign. With balances +500 and −200, receivables come to 500
            // and payables to 200, because the negative sum is negated.
            var recv = Rs(accounts.Where(x => x.k == "PARTY" && x.bal > 0).Sum(x => x.bal));
            var pay = Rs(-accounts.Where(x => x.k == "PARTY" && x.bal < 0).Sum(x => x.bal));
            money = new DashMoney(cash, bank, recv, pay);
        }

        // ---- pending ----
        var canJobwork = s.Has("JOBWORK.VIEW");
        // DashPending is always built; each count is 0 when its permission is missing.
        var pending = new DashPending(
            await CountBills(c, b, "INWARD_PURCHASE", "sysalor_purchases", canPurchase),
            await CountBills(c, b, "OUTWARD_SALES", "sales_invoices", canSales),
            await CountBills(c, b, "INWARD_CCI", "agency_arrivals", canCci),
            await CountBills(c, b, "INWARD_JOBWORK", "jobwork_receipts", canJobwork),
            await UnbilledWork(c, b, "JOBWORK", "jobwork_bill_work", canJobwork),
            await UnbilledWork(c, b, "AGENCY", "agency_bill_work", canCci));

        // ---- bales ----
        DashBales? bales = null;
        if (canBales)
        {
            // Today's pressings, from the same helper used for the month.
            var baleDay = await BalesPressed(c, b, t, t, canBales);
            // Counts batches that have posted bales and a positive remaining balance, one row per
            // owner kind. A missing owner yields a default tuple from GetValueOrDefault, so its
            // count and weight read as zero.
            var bps = (await c.QueryAsync<(string o, long n, long q)>(
                "SELECT sb.owner_kind, COUNT(*), SUM(st.bal) FROM\n" +
                "  (SELECT batch_id, SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements WHERE branch_id = @b\n" +
                "     AND batch_id IN (SELECT batch_id FROM bales WHERE branch_id = @b AND status = 'POSTED') GROUP BY batch_id HAVING bal > 0) st\n" +
                "JOIN stock_batches sb ON sb.id = st.batch_id GROUP BY sb.owner_kind", new { b })).ToDictionary(x => x.o);
            bales = new DashBales(
                (int)baleDay.c, Qtl(baleDay.g),
                (int)(bps.GetValueOrDefault("OWN").n), Qtl(bps.GetValueOrDefault("OWN").q),
                (int)(bps.GetValueOrDefault("JOBWORK").n),
                (int)(bps.GetValueOrDefault("AGENCY").n));
        }

        // ---- agency sysalor this season: taken vs ginned ----
        var agencies = new List<DashAgency>();
        if (canCci)
        {
            // Null when no active season contains today; the IS comparisons below then match only
            // rows whose season_id is null, since SQLite's IS treats two nulls as equal.
            long? seasonId = await c.ExecuteScalarAsync<long?>(
                "SELECT id FROM seasons WHERE company_id = @cid AND is_active = 1 AND @t BETWEEN from_date AND to_date ORDER BY from_date DESC LIMIT 1",
                new { cid = s.CompanyId, t });
            var rows = await c.QueryAsync<(string name, long taken, long gin)>(
                "SELECT a.name,\n" +
                "       COALESCE((SELECT SUM(qty_g) FROM agency_arrivals ar WHERE ar.agency_id = a.id AND ar.branch_id = @b AND ar.status = 'POSTED' AND ar.season_id IS @season), 0) AS in_g,\n" +
                "       COALESCE((SELECT SUM(input_g) FROM ginning_batches gb WHERE gb.agency_id = a.id AND gb.branch_id = @b AND gb.status = 'POSTED' AND gb.season_id IS @season), 0) AS gin_g\n" +
                "FROM agencies a WHERE a.company_id = @cid ORDER BY a.name", new { b, cid = s.CompanyId, season = seasonId });
            // Agencies with nothing taken and nothing ginned are left out.
            foreach (var r in rows.Where(r => r.taken > 0 || r.gin > 0))
            {
                var taken = Qtl(r.taken); var ginned = Qtl(r.gin);
                // Taken 50 and ginned 20 give a pending figure of 30 and 40 percent. Pending never
                // goes below 0, and the percentage is capped at 100. When nothing was taken, the
                // percentage is 100.
                agencies.Add(new DashAgency(r.name, taken, ginned, Math.Max(0, taken - ginned),
                    taken == 0 ? 100 : Math.Min(100, Math.Round(ginned * 100m / taken, 0))));
            }
        }

        // ---- last 7 days ----
        var days = new List<DashDay>();
        if (canPurchase || canSales || canMilling)
        {
            // Six days back plus today makes a seven-day window.
            var fromD = today.AddDays(-6); var fromS = DbFormat.Date(fromD);
            // Each series is an empty dictionary when its permission is missing, so its days read
            // as zero.
            var k = canMilling ? (await c.QueryAsync<(string d, long q)>(
                "SELECT batch_date, SUM(input_g) FROM ginning_batches WHERE branch_id = @b AND status = 'POSTED' AND batch_date BETWEEN @f AND @t GROUP BY batch_date", new { b, f = fromS, t })).ToDictionary(x => x.d, x => x.q) : [];
            var pk = canPurchase ? (await c.QueryAsync<(string d, long q)>(
                "SELECT bill_date, SUM(net_g) FROM sysalor_purchases WHERE branch_id = @b AND status = 'POSTED' AND bill_date BETWEEN @f AND @t GROUP BY bill_date", new { b, f = fromS, t })).ToDictionary(x => x.d, x => x.q) : [];
            var sk = canSales ? (await c.QueryAsync<(string d, long q)>(
                "SELECT si.invoice_date, SUM(l.qty_g) FROM sales_invoices si JOIN sales_invoice_lines l ON l.invoice_id = si.id WHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @f AND @t GROUP BY si.invoice_date", new { b, f = fromS, t })).ToDictionary(x => x.d, x => x.q) : [];
            // Emits one DashDay per date even on days with no activity. The lookup only hits when
            // the stored date text equals DbFormat's output.
            for (var d = fromD; d <= today; d = d.AddDays(1))
            {
                var k0 = DbFormat.Date(d);
                days.Add(new DashDay(d, Qtl(pk.GetValueOrDefault(k0)), Qtl(sk.GetValueOrDefault(k0)), Qtl(k.GetValueOrDefault(k0))));
            }
        }

        return new Dashboard(today0, month, stock, money, pending, agencies, days, held, bales);
    }

    /// <summary>
    /// Count, net weight and payable amount of posted purchase bills in the inclusive range.
    /// Without permission it returns the all-zero default tuple.
    /// </summary>
    private static async Task<(long c, long g, long a)> PurchaseBills(SqliteConnection c, long b, string from, string to, bool allowed)
    {
        if (!allowed) return default;
        return await c.QuerySingleAsync<(long, long, long)>(
            "SELECT COUNT(*), COALESCE(SUM(net_g), 0), COALESCE(SUM(payable_p), 0) FROM sysalor_purchases WHERE branch_id = @b AND status = 'POSTED' AND bill_date BETWEEN @from AND @to", new { b, from, to });
    }

    /// <summary>
    /// Weight comes from summing line quantities per invoice in a correlated subquery. An invoice
    /// with no lines gives null, which the outer SUM skips.
    /// </summary>
    private static async Task<(long c, long g, long a)> SalesBills(SqliteConnection c, long b, string from, string to, bool allowed)
    {
        if (!allowed) return default;
        return await c.QuerySingleAsync<(long, long, long)>(
            "SELECT COUNT(*), COALESCE(SUM((SELECT SUM(qty_g) FROM sales_invoice_lines l WHERE l.invoice_id = si.id)), 0), COALESCE(SUM(total_p), 0)\n" +
            "FROM sales_invoices si WHERE branch_id = @b AND status = 'POSTED' AND invoice_date BETWEEN @from AND @to", new { b, from, to });
    }

    /// <summary>
    /// Input is summed from the batches themselves. Lint and seed are summed from outputs of
    /// batches under the same filters, split by item category, so outputs in other categories count
    /// in neither.
    /// </summary>
    private static async Task<(long input, long lint, long seed)> Milling(SqliteConnection c, long b, string from, string to, bool allowed)
    {
        if (!allowed) return default;
        return await c.QuerySingleAsync<(long, long, long)>(
            "SELECT COALESCE(SUM(gb.input_g), 0),\n" +
            "       COALESCE((SELECT SUM(go.qty_g) FROM ginning_outputs go JOIN ginning_batches x ON x.id = go.ginning_batch_id JOIN items i ON i.id = go.item_id\n" +
            "                 WHERE x.branch_id = @b AND x.status = 'POSTED' AND x.batch_date BETWEEN @from AND @to AND i.category = 'LINT'), 0),\n" +
            "       COALESCE((SELECT SUM(go.qty_g) FROM ginning_outputs go JOIN ginning_batches x ON x.id = go.ginning_batch_id JOIN items i ON i.id = go.item_id\n" +
            "                 WHERE x.branch_id = @b AND x.status = 'POSTED' AND x.batch_date BETWEEN @from AND @to AND i.category = 'COTTON_SEED'), 0)\n" +
            "FROM ginning_batches gb WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.batch_date BETWEEN @from AND @to", new { b, from, to });
    }

    /// <summary>
    /// Pressings with is_opening set are excluded, so the figures cover only pressing work done in
    /// the window.
    /// </summary>
    private static async Task<(long c, long g)> BalesPressed(SqliteConnection c, long b, string from, string to, bool allowed)
    {
        if (!allowed) return default;
        return await c.QuerySingleAsync<(long, long)>(
            "SELECT COALESCE(SUM(bale_count), 0), COALESCE(SUM(output_g), 0) FROM bale_pressings WHERE branch_id = @b AND status = 'POSTED' AND is_opening = 0 AND press_date BETWEEN @from AND @to", new { b, from, to });
    }

    /// <summary>Completed weighments still waiting for their posted document.</summary>
    private static async Task<int> CountBills(SqliteConnection c, long b, string purpose, string table, bool allowed)
    {
        // Counts completed weighments on non-cancelled gate entries of the given purpose that no
        // posted document references. The table name is joined into the SQL text because
        // identifiers cannot be bound as parameters; each call passes a literal.
        if (!allowed) return 0;
        return await c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id\n" +
            "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = @purpose AND g.status <> 'CANCELLED'\n" +
            "  AND NOT EXISTS (SELECT 1 FROM " + table + " d WHERE d.weighment_id = w.id AND d.status = 'POSTED')", new { b, purpose });
    }

    /// <summary>
    /// Posted ginning batches of the given owner kind that are not yet billed.
    /// </summary>
    private static async Task<int> UnbilledWork(SqliteConnection c, long b, string kind, string work, bool allowed)
    {
        // A batch counts as unbilled when no row in the work table references it, whatever that
        // row's status.
        if (!allowed) return 0;
        return await c.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM ginning_batches gb WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.owner_kind = @kind AND NOT EXISTS (SELECT 1 FROM {work} w WHERE w.ginning_batch_id = gb.id)", new { b, kind });
    }

    /// <summary>
    /// These labels double as the sort keys in the stock section, so renaming one without changing
    /// that switch sends its category to the end.
    /// </summary>
    internal static string CategoryName(string cat) => cat switch
    {
        "SYSALOR" => "Sysalor",
        "LINT" => "Lint",
        "COTTON_SEED" => "Cotton seed",
        "WASTE" => "Waste",
        _ => "Other"
    };
}
