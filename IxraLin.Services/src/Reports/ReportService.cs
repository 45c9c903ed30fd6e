/*
 * Turns a report key and a request into a ReportResult. RunAsync finds the key in Catalog, checks
 * the entry's permission and the date order, then either passes SQL and a column list to
 * TableAsync or calls one of the hand-built reports: season summary, ledger, balance sheet or
 * profit & loss. TableAsync runs the query through Dapper, converts each value with Convert
 * according to its column kind, and adds a totals row from TotalsOf. Quantities are stored in
 * grams, money in paise and percentages in basis points, and the column helpers pick the unit each
 * one is shown in. Operational reports filter on the session's branch, while account balances and
 * stock valuation in the balance sheet and P&L cover the whole company.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Reports;

/// <summary>The report catalogue and the query behind each report.</summary>
public class ReportService
{
    /// <summary>
    /// Connection factory for every report. Each report opens its own connection from it and
    /// disposes it when the report method returns.
    /// </summary>
    private readonly SqliteConnectionFactory _db;
    public ReportService(SqliteConnectionFactory db) => _db = db;

    /// <summary>
    /// RunAsync searches this list by key. Key, Params, Permission and Title are the members the
    /// code below reads. Ledger is the only entry that combines two flags, a date range and an
    /// account. A key in this list that has no case in RunAsync falls through to the default and
    /// fails as unknown.
    /// </summary>
    public static readonly IReadOnlyList<ReportDefinition> Catalog =
    [
        new("weighments", "Gate & weighbridge", "Weighment register", ReportParams.DateRange, "GATE.ENTRY",
            "Every completed weighment with gross, tare and net."),
        new("gate", "Gate & weighbridge", "Gate register", ReportParams.DateRange, "GATE.ENTRY",
            "Vehicles in and out with times."),

        new("purchase", "Sysalor purchase", "Sysalor purchase register", ReportParams.DateRange, "PURCHASE.VIEW",
            "Bills with moisture, deductions, rate, payable and advance."),
        new("purchase_party", "Sysalor purchase", "Farmer-wise purchase", ReportParams.DateRange, "PURCHASE.VIEW",
            "Quantity, amount, average rate and balance per farmer / trader."),
        new("purchase_daily", "Sysalor purchase", "Day-wise purchase", ReportParams.DateRange, "PURCHASE.VIEW",
            "Bills, quintals, amount, average rate and average moisture per day."),
        new("purchase_variety", "Sysalor purchase", "Variety-wise purchase", ReportParams.DateRange, "PURCHASE.VIEW",
            "Quintals, amount and average rate per cotton variety."),
        new("brokerage", "Sysalor purchase", "Broker commission", ReportParams.DateRange, "PURCHASE.VIEW",
            "Commission owed to each broker on the bills they brought."),

        new("sales", "Sales & GST", "Sales register", ReportParams.DateRange, "SALES.VIEW",
            "Invoices with taxable value and GST."),
        new("bale_sales", "Sales & GST", "Bale-wise sales register", ReportParams.DateRange, "SALES.VIEW",
            "Every bale sold: invoice, buyer, bale number, grade, weight, rate and value."),
        new("hsn", "Sales & GST", "HSN-wise GST summary", ReportParams.DateRange, "SALES.VIEW",
            "For GSTR-1 table 12: quantity, taxable value and tax per HSN and rate."),

        new("stock", "Stock", "Stock as on date", ReportParams.AsOn, "STOCK.VIEW",
            "Item / variety / godown balances with value."),
        new("stock_movement", "Stock", "Stock movement summary", ReportParams.DateRange, "STOCK.VIEW",
            "Opening, in, out and closing per item."),

        new("season_summary", "Ginning", "Season summary", ReportParams.Season, "GINNING.VIEW",
            "Sysalor in, ginned, lint / seed made, bales pressed and gone out in the season, own / job work / agency."),
        new("daily_production", "Ginning", "Daily production", ReportParams.DateRange, "GINNING.VIEW",
            "Per day: sysalor ginned, lint, seed, waste, recovery % and bales pressed."),
        new("ginning", "Ginning", "Ginning production", ReportParams.DateRange, "GINNING.VIEW",
            "Sysalor ginned, lint, seed, waste and loss with recovery % per batch."),
        new("ginning_machine", "Ginning", "Machine / shift-wise recovery", ReportParams.DateRange, "GINNING.VIEW",
            "Sysalor ginned and lint / seed recovery per machine and shift."),
        new("pressing", "Bales", "Bale pressing register", ReportParams.DateRange, "BALES.VIEW",
            "Lint pressed, bales made, average bale weight and press loss per pressing."),
        new("bale_register", "Bales", "Bale register", ReportParams.DateRange, "BALES.VIEW",
            "Every bale pressed: number, grade, weight, owner and where it is now."),
        new("bale_stock", "Bales", "Bale stock (grade / godown)", ReportParams.AsOn, "BALES.VIEW",
            "Bales in stock as on date: count and weight per grade, godown and owner."),

        new("jobwork_receipts", "Job work", "Job work receipts", ReportParams.DateRange, "JOBWORK.VIEW",
            "Party sysalor received for ginning."),
        new("jobwork_bills", "Job work", "Job work bills", ReportParams.DateRange, "JOBWORK.VIEW",
            "Ginning and pressing charges, GST, seed bought and net per bill."),
        new("jobwork_stock", "Job work", "Party stock held", ReportParams.AsOn, "JOBWORK.VIEW",
            "Sysalor, lint, bales, seed and waste held for each job work party."),

        new("agency_arrivals", "CCI / agency", "Agency sysalor arrivals", ReportParams.DateRange, "AGENCY.VIEW",
            "Farmer-wise sysalor weighed for CCI / the agency, with the agency's rate and amount."),
        new("agency_farmers", "CCI / agency", "Agency farmer summary", ReportParams.DateRange, "AGENCY.VIEW",
            "Sysalor and amount per farmer for the agency (to match the agency's payments)."),
        new("agency_outturn", "CCI / agency", "Agency outturn", ReportParams.DateRange, "AGENCY.VIEW",
            "Sysalor ginned for each agency and the lint / seed out-turn % per batch."),
        new("agency_bills", "CCI / agency", "Agency G&P bills", ReportParams.DateRange, "AGENCY.VIEW",
            "Ginning and pressing charges, GST, recoveries, seed bought and net per bill."),
        new("agency_stock", "CCI / agency", "Agency stock held", ReportParams.AsOn, "AGENCY.VIEW",
            "Sysalor, lint, bales, seed and waste held for each agency."),

        new("daybook", "Accounts", "Day book", ReportParams.DateRange, "ACCOUNTS.VIEW",
            "All vouchers with their debit and credit lines."),
        new("ledger", "Accounts", "Ledger / cash book", ReportParams.DateRange | ReportParams.Account, "ACCOUNTS.VIEW",
            "Any account with running balance (Cash = cash book)."),
        new("outstanding", "Accounts", "Outstanding", ReportParams.AsOn, "ACCOUNTS.VIEW",
            "Amounts to receive and to pay per party."),
        new("trial", "Accounts", "Trial balance", ReportParams.AsOn, "ACCOUNTS.VIEW",
            "Closing balance of every account."),
        new("bs", "Accounts", "Balance sheet", ReportParams.AsOn, "ACCOUNTS.VIEW",
            "Capital, loans, creditors and taxes against assets, stock, debtors, cash and bank."),
        new("pl", "Accounts", "Profit & loss", ReportParams.DateRange, "ACCOUNTS.VIEW",
            "Trading and profit & loss with stock valued at cost."),
    ];

    // Every database date a report uses is "yyyy-MM-dd" — zero-padded, so comparing it as text is correct.
    private static string D(DateOnly d) => DbFormat.Date(d);
    /// <summary>
    /// Subtitle for every date-range report. Both ends are printed as dd-MM-yyyy and joined by
    /// "to".
    /// </summary>
    private static string Period(ReportRequest r) => $"{r.From:dd-MM-yyyy} to {r.To:dd-MM-yyyy}";

    // ---------------------------------------------------------------- dispatch

    public virtual async Task<ReportResult> RunAsync(SessionInfo s, string key, ReportRequest r)
    {
        // The lookup uses an exact, case-sensitive key. An unknown key fails before any permission
        // check or query.
        var def = Catalog.FirstOrDefault(c => c.Key == key) ?? throw new BusinessRuleException("Unknown report.");
        // The permission checked is the one on the catalogue entry, and the check runs before any
        // database work.
        DocHelpers.Require(s, def.Permission);
        // Only DateRange reports check the order. From equal to To is allowed and gives a single
        // day, because every query uses BETWEEN, which includes both ends. AsOn and Season reports
        // do not look at From and To here.
        if (def.Params.HasFlag(ReportParams.DateRange) && r.From > r.To)
            throw new BusinessRuleException("'From' date is after the 'To' date.");

        // Each case either builds SQL plus column specs for TableAsync or hands over to a
        // dedicated builder. A column's field must match its SQL alias exactly. Convert looks
        // values up by name, so a mismatch quietly gives 0 or a blank instead of an error.
        switch (key)
        {
            case "weighments":
                // Only COMPLETED weighments are counted. Party takes the party name and falls back
                // to the agency name, because a gate entry may point to either. Gross and tare
                // carry no total; only net is summed. The note marks a weighment whose gross was
                // entered manually or whose tare was manual or a stored pre-tare.
                return await TableAsync(def, Period(r), """
                    SELECT w.slip_no, w.business_date, g.vehicle_number, g.purpose, COALESCE(p.name, a.name) AS party, i.name AS item,
                           w.gross_g, w.tare_g, w.net_g, CASE WHEN w.gross_mode = 'MANUAL' OR w.tare_mode IN ('MANUAL','PRETARE') THEN 'Manual / fixed' ELSE '' END AS note
                    FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id
                    LEFT JOIN agencies a ON a.id = g.agency_id LEFT JOIN items i ON i.id = g.item_id
                    WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND w.business_date BETWEEN @from AND @to ORDER BY w.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Slip", "slip_no"), Dt("Date", "business_date"), Col("Vehicle", "vehicle_number"),
                     Col("Purpose", "purpose"), Col("Party", "party"), Col("Item", "item"),
                     Kg("Gross kg", "gross_g", false), Kg("Tare kg", "tare_g", false), Kg("Net kg", "net_g"), Col("Note", "note")]);

            case "gate":
                // Gate times are stored in UTC and converted with SQLite's 'localtime' modifier,
                // which uses the server machine's time zone. The out time includes day and month
                // because a vehicle can leave on a later day. A vehicle still inside has a NULL
                // out time and shows blank. Entries of every status are listed.
                return await TableAsync(def, Period(r), """
                    SELECT g.gate_in_no, g.business_date, g.vehicle_number, g.purpose, COALESCE(p.name, a.name) AS party,
                           strftime('%H:%M', g.in_at_utc, 'localtime') AS t_in, g.gate_out_no, strftime('%d-%m %H:%M', g.out_at_utc, 'localtime') AS t_out, g.status
                    FROM gate_entries g LEFT JOIN parties p ON p.id = g.party_id LEFT JOIN agencies a ON a.id = g.agency_id
                    WHERE g.branch_id = @b AND g.business_date BETWEEN @from AND @to ORDER BY g.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Gate in", "gate_in_no"), Dt("Date", "business_date"), Col("Vehicle", "vehicle_number"),
                     Col("Purpose", "purpose"), Col("Party", "party"), Col("In", "t_in"), Col("Gate out", "gate_out_no"),
                     Col("Out", "t_out"), Col("Status", "status")]);

            // Sysalor kg is gross less the bag deduction, and balance is payable less the advance
            // paid with the bill.
            case "purchase":
                // Deductions add quality deduction, hamali, transport and other charges, all in
                // paise. The moisture deduction is a weight and is shown on its own in kg. Rate
                // has no total because a sum of rates means nothing. Only POSTED bills are
                // counted.
                return await TableAsync(def, Period(r), """
                    SELECT kp.bill_no, kp.bill_date, sp.name AS supplier, sp.village, kp.vehicle_number, COALESCE(v.name, i.name) AS variety,
                           kp.gross_g - kp.bag_deduction_g AS sysalor_g, kp.moisture_bp, kp.moisture_deduction_g, kp.net_g, kp.effective_rate_p, kp.amount_p,
                           kp.quality_deduction_p + kp.hamali_p + kp.transport_p + kp.other_charges_p AS ded_p, kp.payable_p, kp.advance_p,
                           kp.payable_p - kp.advance_p AS balance_p
                    FROM sysalor_purchases kp JOIN parties sp ON sp.id = kp.supplier_id JOIN items i ON i.id = kp.item_id LEFT JOIN varieties v ON v.id = kp.variety_id
                    WHERE kp.branch_id = @b AND kp.status = 'POSTED' AND kp.bill_date BETWEEN @from AND @to ORDER BY kp.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Bill", "bill_no"), Dt("Date", "bill_date"), Col("Farmer / trader", "supplier"), Col("Village", "village"),
                     Col("Vehicle", "vehicle_number"), Col("Variety", "variety"), Kg("Sysalor kg", "sysalor_g"), Pct("Moisture %", "moisture_bp"),
                     Kg("Moisture kg", "moisture_deduction_g"), Qtl("Net qtl", "net_g"), Money("Rate", "effective_rate_p", false),
                     Money("Amount ₹", "amount_p"), Money("Deductions ₹", "ded_p"), Money("Payable ₹", "payable_p"), Money("Advance ₹", "advance_p"),
                     Money("Balance ₹", "balance_p")]);

            case "purchase_party":
                // Average rate is in paise per quintal: amount_p × 100000 ÷ net_g. For example,
                // 5,000,000 paise for 1,000,000 g (10 qtl) gives 500,000 paise, shown as 5,000.00
                // per quintal. If a supplier's net grams sum to zero, SQLite's division gives
                // NULL, which is shown as 0. Grouping is by supplier id, so two parties with the
                // same name stay on separate rows. Largest quantity comes first.
                return await TableAsync(def, Period(r), """
                    SELECT sp.name AS supplier, sp.village, sp.phone, COUNT(*) AS bills, SUM(kp.net_g) AS net_g, SUM(kp.amount_p) AS amount_p,
                           SUM(kp.payable_p) AS payable_p, SUM(kp.advance_p) AS advance_p,
                           CAST(ROUND(SUM(kp.amount_p) * 100000.0 / SUM(kp.net_g)) AS INTEGER) AS avg_rate_p
                    FROM sysalor_purchases kp JOIN parties sp ON sp.id = kp.supplier_id
                    WHERE kp.branch_id = @b AND kp.status = 'POSTED' AND kp.bill_date BETWEEN @from AND @to
                    GROUP BY kp.supplier_id ORDER BY SUM(kp.net_g) DESC
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Farmer / trader", "supplier"), Col("Village", "village"), Col("Mobile", "phone"), Int("Bills", "bills"),
                     Qtl("Net qtl", "net_g"), Money("Amount ₹", "amount_p"), Money("Payable ₹", "payable_p"), Money("Advance ₹", "advance_p"),
                     Money("Avg rate/qtl", "avg_rate_p", false)],
                    ["Advance is what was paid with the bill; later payments are in the party ledger and Outstanding."]);

            case "brokerage":
                // Only bills that have a broker are counted. Commission is the figure stored on
                // each bill, summed; it is not recomputed here. Brokers are ordered by commission,
                // highest first.
                return await TableAsync(def, Period(r), """
                    SELECT br.name AS broker, br.phone, COUNT(*) AS bills, SUM(kp.net_g) AS net_g, SUM(kp.amount_p) AS amount_p, SUM(kp.broker_commission_p) AS commission_p
                    FROM sysalor_purchases kp JOIN parties br ON br.id = kp.broker_id
                    WHERE kp.branch_id = @b AND kp.status = 'POSTED' AND kp.bill_date BETWEEN @from AND @to AND kp.broker_id IS NOT NULL
                    GROUP BY kp.broker_id ORDER BY SUM(kp.broker_commission_p) DESC
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Broker", "broker"), Col("Mobile", "phone"), Int("Bills", "bills"), Qtl("Net qtl", "net_g"),
                     Money("Purchase ₹", "amount_p"), Money("Commission ₹", "commission_p")]);

            case "sales":
                // Quantity is summed per invoice in a correlated subquery, so each invoice stays
                // one row however many lines it has. An invoice with no lines gets NULL, shown as
                // 0. Taxable value and the taxes are taken from the invoice header as stored.
                return await TableAsync(def, Period(r), """
                    SELECT si.invoice_no, si.invoice_date, p.name AS customer, si.customer_gstin, si.place_of_supply, si.vehicle_number,
                           (SELECT SUM(qty_g) FROM sales_invoice_lines l WHERE l.invoice_id = si.id) AS qty_g,
                           si.taxable_p, si.cgst_p, si.sgst_p, si.igst_p, si.total_p
                    FROM sales_invoices si JOIN parties p ON p.id = si.customer_id
                    WHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @from AND @to ORDER BY si.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Invoice", "invoice_no"), Dt("Date", "invoice_date"), Col("Customer", "customer"), Col("GSTIN", "customer_gstin"),
                     Col("POS", "place_of_supply"), Col("Vehicle", "vehicle_number"), Qtl("Qty qtl", "qty_g"), Money("Taxable ₹", "taxable_p"),
                     Money("CGST ₹", "cgst_p"), Money("SGST ₹", "sgst_p"), Money("IGST ₹", "igst_p"), Money("Total ₹", "total_p")]);

            case "hsn":
                // Grouping by HSN, item and rate puts one HSN sold at two GST rates on two rows.
                // Lines with a NULL HSN group together and show an empty code. Total value adds
                // taxable value and all three taxes on each line before summing. GST % comes from
                // basis points, so 500 is shown as 5.00.
                return await TableAsync(def, Period(r), """
                    SELECT COALESCE(l.hsn_code, '') AS hsn, i.name AS item, l.gst_rate_bp, SUM(l.qty_g) AS qty_g, SUM(l.taxable_p) AS taxable_p,
                           SUM(l.cgst_p) AS cgst_p, SUM(l.sgst_p) AS sgst_p, SUM(l.igst_p) AS igst_p, SUM(l.taxable_p + l.cgst_p + l.sgst_p + l.igst_p) AS value_p
                    FROM sales_invoice_lines l JOIN sales_invoices si ON si.id = l.invoice_id JOIN items i ON i.id = l.item_id
                    WHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @from AND @to
                    GROUP BY l.hsn_code, l.item_id, l.gst_rate_bp ORDER BY l.hsn_code, i.name
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("HSN", "hsn"), Col("Item", "item"), Pct("GST %", "gst_rate_bp"), Qtl("Qty qtl", "qty_g"), Money("Taxable ₹", "taxable_p"),
                     Money("CGST ₹", "cgst_p"), Money("SGST ₹", "sgst_p"), Money("IGST ₹", "igst_p"), Money("Total value ₹", "value_p")]);

            case "stock":
                // The balance on a date is the sum of every movement up to and including that
                // date. HAVING drops item, variety and godown groups whose quantity nets to zero.
                // Value counts value_p as added when the movement has quantity coming in, and as
                // removed otherwise. The same qty_g alias feeds both the Kg and the Quintals
                // column, divided by 1,000 and 100,000.
                return await TableAsync(def, $"As on {r.AsOn:dd-MM-yyyy}", """
                    SELECT i.name AS item, v.name AS variety, g.name AS godown, SUM(m.bags_in - m.bags_out) AS bags, SUM(m.qty_in_g - m.qty_out_g) AS qty_g,
                           SUM(CASE WHEN m.qty_in_g > 0 THEN m.value_p ELSE -m.value_p END) AS value_p
                    FROM stock_movements m JOIN items i ON i.id = m.item_id JOIN godowns g ON g.id = m.godown_id LEFT JOIN varieties v ON v.id = m.variety_id
                    WHERE m.branch_id = @b AND m.move_date <= @asOn
                    GROUP BY m.item_id, m.variety_id, m.godown_id HAVING SUM(m.qty_in_g - m.qty_out_g) <> 0 ORDER BY i.name, v.name, g.name
                    """, new { b = s.BranchId, asOn = D(r.AsOn) },
                    [Col("Item", "item"), Col("Variety", "variety"), Col("Godown", "godown"), Int("Bags", "bags"),
                     Kg("Kg", "qty_g"), Qtl("Quintals", "qty_g"), Money("Value ₹", "value_p")]);

            case "stock_movement":
                // Opening is everything dated before From. The other buckets cover From to To only
                // and are split by document type. Received and sold take only the in side or only
                // the out side of their types. Ginning is split into its output, shown as
                // produced, and its sysalor input, shown as ginned. Any other type is netted into
                // Other. Closing is everything up to To. No column is totalled because each row is
                // a different item.
                return await TableAsync(def, Period(r), """
                    SELECT i.name AS item,
                           SUM(CASE WHEN m.move_date < @from THEN m.qty_in_g - m.qty_out_g ELSE 0 END) AS open_g,
                           SUM(CASE WHEN m.move_date >= @from AND m.doc_type IN ('PURCHASE','OPENING','JOBWORK_RECEIPT','AGENCY_ARRIVAL') THEN m.qty_in_g ELSE 0 END) AS received_g,
                           SUM(CASE WHEN m.move_date >= @from AND m.doc_type = 'GINNING' THEN m.qty_in_g ELSE 0 END) AS produced_g,
                           SUM(CASE WHEN m.move_date >= @from AND m.doc_type = 'GINNING' THEN m.qty_out_g ELSE 0 END) AS milled_g,
                           SUM(CASE WHEN m.move_date >= @from AND m.doc_type IN ('SALES','JOBWORK_DELIVERY','AGENCY_DISPATCH') THEN m.qty_out_g ELSE 0 END) AS sold_g,
                           SUM(CASE WHEN m.move_date >= @from AND m.doc_type NOT IN ('PURCHASE','OPENING','JOBWORK_RECEIPT','AGENCY_ARRIVAL','GINNING','SALES','JOBWORK_DELIVERY','AGENCY_DISPATCH') THEN m.qty_in_g - m.qty_out_g ELSE 0 END) AS other_g,
                           SUM(m.qty_in_g - m.qty_out_g) AS close_g
                    FROM stock_movements m JOIN items i ON i.id = m.item_id
                    WHERE m.branch_id = @b AND m.move_date <= @to GROUP BY m.item_id ORDER BY i.name
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Item", "item"), Qtl("Opening qtl", "open_g", false), Qtl("Received qtl", "received_g", false), Qtl("Produced qtl", "produced_g", false),
                     Qtl("Ginned qtl", "milled_g", false), Qtl("Sold / delivered qtl", "sold_g", false), Qtl("Other ± qtl", "other_g", false),
                     Qtl("Closing qtl", "close_g", false)],
                    ["Received = purchase + opening stock + job work receipts + agency arrivals. Sold / delivered includes job work deliveries and agency dispatches. Produced / ginned = ginning output / sysalor input. Other = press loss, bale re-weighing and transfers (net). Quantities of different items are not added up."]);

            // The inner join to outputs drops a batch with no output rows. Loss uses the batch's
            // own output_g, not the sum of its output rows. Recovery is in basis points: 340 kg of
            // lint from 1,000 kg of sysalor gives 3400, shown as 34.00 %.
            case "ginning":
                // The CTE sums each batch's outputs by item category in one grouped pass, and the
                // outer query only attaches names. Owner reads 'Own', 'Job work · ' with the party
                // name, or, for any other owner kind, 'Agency · ' with the agency name. A batch
                // with zero input gets NULL percentages from SQLite's division, shown as 0.00.
                return await TableAsync(def, Period(r), """
                    WITH x AS (
                        SELECT gb.id, gb.batch_no, gb.batch_date, gb.shift_id, gb.machine_id, gb.owner_kind, gb.owner_party_id, gb.agency_id, gb.input_g, gb.output_g,
                               SUM(CASE WHEN i.category = 'LINT' THEN go.qty_g ELSE 0 END) AS lint_g,
                               SUM(CASE WHEN i.category = 'COTTON_SEED' THEN go.qty_g ELSE 0 END) AS seed_g,
                               SUM(CASE WHEN i.category IN ('WASTE','SHORT_FIBRE','DROPPINGS') THEN go.qty_g ELSE 0 END) AS waste_g
                        FROM ginning_batches gb JOIN ginning_outputs go ON go.ginning_batch_id = gb.id JOIN items i ON i.id = go.item_id
                        WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.batch_date BETWEEN @from AND @to GROUP BY gb.id)
                    SELECT x.batch_no, x.batch_date, sh.name AS shift, mc.name AS machine,
                           CASE x.owner_kind WHEN 'OWN' THEN 'Own' WHEN 'JOBWORK' THEN 'Job work · ' || op.name ELSE 'Agency · ' || ag.name END AS owner,
                           x.input_g, x.lint_g, x.seed_g, x.waste_g, x.input_g - x.output_g AS loss_g,
                           CAST(ROUND(x.lint_g * 10000.0 / x.input_g) AS INTEGER) AS lint_bp, CAST(ROUND(x.seed_g * 10000.0 / x.input_g) AS INTEGER) AS seed_bp
                    FROM x LEFT JOIN shifts sh ON sh.id = x.shift_id LEFT JOIN machines mc ON mc.id = x.machine_id
                    LEFT JOIN parties op ON op.id = x.owner_party_id LEFT JOIN agencies ag ON ag.id = x.agency_id
                    ORDER BY x.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Batch", "batch_no"), Dt("Date", "batch_date"), Col("Shift", "shift"), Col("Machine", "machine"), Col("Owner", "owner"),
                     Qtl("Sysalor qtl", "input_g"), Qtl("Lint qtl", "lint_g"), Qtl("Seed qtl", "seed_g"), Qtl("Waste qtl", "waste_g"), Qtl("Loss qtl", "loss_g"),
                     Pct("Lint %", "lint_bp"), Pct("Seed %", "seed_bp")],
                    ["Recovery % = output ÷ sysalor ginned × 100. Waste includes short fibre and droppings."]);

            // Percentages come from summed grams, so they are weighted by sysalor rather than
            // averaging batch percentages. A batch with no machine or shift is grouped under "—".
            case "ginning_machine":
                // Uses the same per-batch CTE as the ginning report, then groups by machine and
                // shift ids; Batches counts the batches in each pair. For example, 1,000 kg at 30
                // % lint and 3,000 kg at 36 % give 1,380 of 4,000 kg, which is 3450 bp or 34.50 %,
                // not the plain mean of 33.00 %.
                return await TableAsync(def, Period(r), """
                    WITH x AS (
                        SELECT gb.id, gb.batch_no, gb.batch_date, gb.shift_id, gb.machine_id, gb.owner_kind, gb.owner_party_id, gb.agency_id, gb.input_g, gb.output_g,
                               SUM(CASE WHEN i.category = 'LINT' THEN go.qty_g ELSE 0 END) AS lint_g,
                               SUM(CASE WHEN i.category = 'COTTON_SEED' THEN go.qty_g ELSE 0 END) AS seed_g,
                               SUM(CASE WHEN i.category IN ('WASTE','SHORT_FIBRE','DROPPINGS') THEN go.qty_g ELSE 0 END) AS waste_g
                        FROM ginning_batches gb JOIN ginning_outputs go ON go.ginning_batch_id = gb.id JOIN items i ON i.id = go.item_id
                        WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.batch_date BETWEEN @from AND @to GROUP BY gb.id)
                    SELECT COALESCE(mc.name, '—') AS machine, COALESCE(sh.name, '—') AS shift, COUNT(*) AS batches,
                           SUM(x.input_g) AS input_g, SUM(x.lint_g) AS lint_g, SUM(x.seed_g) AS seed_g,
                           CAST(ROUND(SUM(x.lint_g) * 10000.0 / SUM(x.input_g)) AS INTEGER) AS lint_bp,
                           CAST(ROUND(SUM(x.seed_g) * 10000.0 / SUM(x.input_g)) AS INTEGER) AS seed_bp
                    FROM x LEFT JOIN shifts sh ON sh.id = x.shift_id LEFT JOIN machines mc ON mc.id = x.machine_id
                    GROUP BY x.machine_id, x.shift_id ORDER BY mc.name, sh.name
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Machine", "machine"), Col("Shift", "shift"), Int("Batches", "batches"), Qtl("Sysalor qtl", "input_g"),
                     Qtl("Lint qtl", "lint_g"), Qtl("Seed qtl", "seed_g"), Pct("Lint %", "lint_bp"), Pct("Seed %", "seed_bp")]);

            case "pressing":
                // Loss is lint in minus bale weight out. Average bale weight uses SQLite integer
                // division on grams, so any part of a gram is dropped, and a pressing with no
                // bales gives NULL, shown as 0. Loss % is in basis points of the lint input:
                // 10,000 kg in and 9,950 kg out give 50 bp, shown as 0.50 %.
                return await TableAsync(def, Period(r), """
                    SELECT p.press_no, p.press_date, sh.name AS shift, mc.name AS machine,
                           CASE p.owner_kind WHEN 'OWN' THEN 'Own' WHEN 'JOBWORK' THEN 'Job work · ' || op.name ELSE 'Agency · ' || ag.name END AS owner,
                           p.input_g, p.bale_count, p.output_g, p.input_g - p.output_g AS loss_g, p.output_g / p.bale_count AS avg_g,
                           CAST(ROUND((p.input_g - p.output_g) * 10000.0 / p.input_g) AS INTEGER) AS loss_bp
                    FROM bale_pressings p LEFT JOIN shifts sh ON sh.id = p.shift_id LEFT JOIN machines mc ON mc.id = p.machine_id
                    LEFT JOIN parties op ON op.id = p.owner_party_id LEFT JOIN agencies ag ON ag.id = p.agency_id
                    WHERE p.branch_id = @b AND p.status = 'POSTED' AND p.press_date BETWEEN @from AND @to ORDER BY p.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Pressing", "press_no"), Dt("Date", "press_date"), Col("Shift", "shift"), Col("Press", "machine"), Col("Owner", "owner"),
                     Qtl("Lint qtl", "input_g"), Int("Bales", "bale_count"), Qtl("Bale qtl", "output_g"), Kg("Press loss kg", "loss_g"),
                     Kg("Avg bale kg", "avg_g", false), Pct("Loss %", "loss_bp")]);

            case "bale_register":
                // Bales are chosen by the date of their pressing. Their present place comes from a
                // derived table of positive balances per stock batch and godown, with no date
                // filter, so Now kg and Godown show the current position. A bale with no positive
                // balance shows 0 kg and 'Out of stock'. Gone out in is the document number of the
                // latest out movement on the bale's batch, ignoring pressing, bale transfer and
                // bale re-weigh movements. Owner is read from the stock batch, not from the bale.
                return await TableAsync(def, Period(r), """
                    SELECT bl.bale_no, p.press_date, p.press_no, gr.name AS grade, v.name AS variety,
                           CASE b.owner_kind WHEN 'OWN' THEN 'Own' WHEN 'JOBWORK' THEN 'Job work · ' || op.name ELSE 'Agency · ' || ag.name END AS owner,
                           bl.pressed_g, COALESCE(st.bal, 0) AS now_g, COALESCE(g.name, 'Out of stock') AS place,
                           (SELECT m.doc_no FROM stock_movements m WHERE m.batch_id = bl.batch_id AND m.doc_type NOT IN ('PRESSING','BALE_TRANSFER','BALE_REWEIGH') AND m.qty_out_g > 0
                            ORDER BY m.id DESC LIMIT 1) AS out_doc
                    FROM bales bl JOIN bale_pressings p ON p.id = bl.pressing_id JOIN stock_batches b ON b.id = bl.batch_id
                    LEFT JOIN grades gr ON gr.id = bl.grade_id LEFT JOIN varieties v ON v.id = bl.variety_id
                    LEFT JOIN parties op ON op.id = b.owner_party_id LEFT JOIN agencies ag ON ag.id = b.agency_id
                    LEFT JOIN (SELECT batch_id, godown_id, SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements GROUP BY batch_id, godown_id HAVING bal > 0) st
                           ON st.batch_id = bl.batch_id
                    LEFT JOIN godowns g ON g.id = st.godown_id
                    WHERE bl.branch_id = @b AND bl.status = 'POSTED' AND p.press_date BETWEEN @from AND @to ORDER BY bl.pressing_id, bl.line_no
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Bale no", "bale_no"), Dt("Pressed", "press_date"), Col("Pressing", "press_no"), Col("Grade", "grade"), Col("Variety", "variety"),
                     Col("Owner", "owner"), Kg("Pressed kg", "pressed_g"), Kg("Now kg", "now_g"), Col("Godown", "place"), Col("Gone out in", "out_doc")]);

            case "bale_stock":
                // A bale is counted when its stock batch has a positive balance in a godown on the
                // as-on date, and each bale joined to such a batch adds one to Bales. Value uses
                // the same signed rule as the stock report. A NULL grade groups as '—'. Grouping
                // by owner kind, party and agency keeps each owner on its own row.
                return await TableAsync(def, $"As on {r.AsOn:dd-MM-yyyy}", """
                    SELECT COALESCE(gr.name, '—') AS grade, g.name AS godown,
                           CASE b.owner_kind WHEN 'OWN' THEN 'Own' WHEN 'JOBWORK' THEN 'Job work · ' || op.name ELSE 'Agency · ' || ag.name END AS owner,
                           COUNT(*) AS bales, SUM(st.bal) AS qty_g, SUM(st.value_p) AS value_p
                    FROM (SELECT batch_id, godown_id, SUM(qty_in_g - qty_out_g) AS bal, SUM(CASE WHEN qty_in_g > 0 THEN value_p ELSE -value_p END) AS value_p
                          FROM stock_movements WHERE branch_id = @b AND move_date <= @asOn GROUP BY batch_id, godown_id HAVING bal > 0) st
                    JOIN bales bl ON bl.batch_id = st.batch_id JOIN stock_batches b ON b.id = bl.batch_id JOIN godowns g ON g.id = st.godown_id
                    LEFT JOIN grades gr ON gr.id = bl.grade_id LEFT JOIN parties op ON op.id = b.owner_party_id LEFT JOIN agencies ag ON ag.id = b.agency_id
                    GROUP BY bl.grade_id, st.godown_id, b.owner_kind, b.owner_party_id, b.agency_id ORDER BY grade, g.name, owner
                    """, new { b = s.BranchId, asOn = D(r.AsOn) },
                    [Col("Grade", "grade"), Col("Godown", "godown"), Col("Owner", "owner"), Int("Bales", "bales"), Kg("Kg", "qty_g"),
                     Qtl("Quintals", "qty_g"), Money("Value ₹", "value_p")],
                    ["Value is the cost of own lint; job work and agency bales carry no value."]);

            case "jobwork_receipts":
                // The weighbridge slip comes from a left join, so a receipt entered without a
                // weighment still appears, with a blank slip.
                return await TableAsync(def, Period(r), """
                    SELECT jr.receipt_no, jr.receipt_date, p.name AS party, jr.vehicle_number AS vehicle, w.slip_no AS slip, i.name AS item, jr.bags, jr.qty_g
                    FROM jobwork_receipts jr JOIN parties p ON p.id = jr.party_id JOIN items i ON i.id = jr.item_id LEFT JOIN weighments w ON w.id = jr.weighment_id
                    WHERE jr.branch_id = @b AND jr.status = 'POSTED' AND jr.receipt_date BETWEEN @from AND @to ORDER BY jr.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Receipt", "receipt_no"), Dt("Date", "receipt_date"), Col("Party", "party"), Col("Vehicle", "vehicle"), Col("Slip", "slip"),
                     Col("Item", "item"), Int("Bags", "bags"), Qtl("Quintals", "qty_g")]);

            case "jobwork_bills":
                // GST shows CGST, SGST and IGST added into one column. Net and the other charge
                // columns are the values stored on each posted bill; they are not recomputed here.
                return await TableAsync(def, Period(r), """
                    SELECT jb.bill_no, jb.bill_date, p.name AS party, jb.sysalor_g, jb.bale_count, jb.ginning_p, jb.pressing_p, jb.other_p, jb.taxable_p,
                           jb.cgst_p + jb.sgst_p + jb.igst_p AS gst_p, jb.seed_p, jb.net_p
                    FROM jobwork_bills jb JOIN parties p ON p.id = jb.party_id
                    WHERE jb.branch_id = @b AND jb.status = 'POSTED' AND jb.bill_date BETWEEN @from AND @to ORDER BY jb.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Bill", "bill_no"), Dt("Date", "bill_date"), Col("Party", "party"), Qtl("Sysalor qtl", "sysalor_g"), Int("Bales", "bale_count"),
                     Money("Ginning ₹", "ginning_p"), Money("Pressing ₹", "pressing_p"), Money("Other ₹", "other_p"),
                     Money("Taxable ₹", "taxable_p"), Money("GST ₹", "gst_p"), Money("Seed bought ₹", "seed_p"), Money("Net ₹", "net_p")],
                    ["Net = charges + GST − cotton seed bought from the party. A negative net is owed to the party."]);

            case "jobwork_stock":
                // The derived table gives each job-work batch's positive balance per godown on the
                // date. A batch whose origin document is a pressing counts as baled. Baled and
                // loose stock of one item therefore land on separate rows, and the baled row gets
                // a ' bales' suffix on the item name. Bales counts the baled batch-and-godown rows
                // in each group. Rows are ordered by party, item category and then item name.
                return await TableAsync(def, $"As on {r.AsOn:dd-MM-yyyy}", """
                    SELECT p.name AS party, i.name || CASE WHEN st.baled = 1 THEN ' bales' ELSE '' END AS item, g.name AS godown,
                           SUM(CASE WHEN st.baled = 1 THEN 1 ELSE 0 END) AS bales, SUM(st.bal) AS qty_g
                    FROM (SELECT m.batch_id, m.godown_id, m.item_id, CASE WHEN b.origin_doc_type = 'PRESSING' THEN 1 ELSE 0 END AS baled, b.owner_party_id,
                                 SUM(m.qty_in_g - m.qty_out_g) AS bal
                          FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id
                          WHERE m.branch_id = @b AND m.move_date <= @asOn AND b.owner_kind = 'JOBWORK'
                          GROUP BY m.batch_id, m.godown_id HAVING bal > 0) st
                    JOIN parties p ON p.id = st.owner_party_id JOIN items i ON i.id = st.item_id JOIN godowns g ON g.id = st.godown_id
                    GROUP BY st.owner_party_id, st.item_id, st.baled, st.godown_id ORDER BY p.name, i.category, item, g.name
                    """, new { b = s.BranchId, asOn = D(r.AsOn) },
                    [Col("Party", "party"), Col("Item", "item"), Col("Godown", "godown"), Int("Bales", "bales"), Kg("Kg", "qty_g"), Qtl("Quintals", "qty_g")],
                    ["Stock that belongs to job work parties. It carries no value in the mill's books."]);

            case "agency_arrivals":
                // Farmer name and village are plain text on the arrival, not party records. Rate
                // is per quintal and has no total; amount is summed. The weighbridge slip is a
                // left join, so an arrival without a weighment still shows.
                return await TableAsync(def, Period(r), """
                    SELECT ar.arrival_no, ar.arrival_date, a.name AS agency, ar.farmer_name, ar.village, ar.agency_ref, ar.vehicle_number AS vehicle, w.slip_no AS slip,
                           COALESCE(v.name, i.name) AS variety, ar.bags, ar.moisture_bp, ar.qty_g, ar.rate_p, ar.amount_p
                    FROM agency_arrivals ar JOIN agencies a ON a.id = ar.agency_id JOIN items i ON i.id = ar.item_id LEFT JOIN varieties v ON v.id = ar.variety_id
                    LEFT JOIN weighments w ON w.id = ar.weighment_id
                    WHERE ar.branch_id = @b AND ar.status = 'POSTED' AND ar.arrival_date BETWEEN @from AND @to ORDER BY ar.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Arrival", "arrival_no"), Dt("Date", "arrival_date"), Col("Agency", "agency"), Col("Farmer", "farmer_name"),
                     Col("Village", "village"), Col("Agency slip", "agency_ref"), Col("Vehicle", "vehicle"), Col("WB slip", "slip"),
                     Col("Variety", "variety"), Int("Bags", "bags"), Pct("Moisture %", "moisture_bp"), Qtl("Quintals", "qty_g"),
                     Money("Rate/qtl", "rate_p", false), Money("Amount ₹", "amount_p")],
                    ["The agency pays the farmers; the amount is for reference and is not in the mill's accounts."]);

            case "agency_farmers":
                // Farmers are grouped by agency and by name and village compared under SQLite
                // NOCASE, which ignores case for ASCII letters only. So 'abc' and 'ABC' from the
                // same village merge, and the name shown is taken from one of the merged rows. A
                // missing village groups as empty text. Lots counts arrivals.
                return await TableAsync(def, Period(r), """
                    SELECT a.name AS agency, ar.farmer_name, COALESCE(ar.village, '') AS village, COUNT(*) AS lots, SUM(ar.qty_g) AS qty_g, SUM(ar.amount_p) AS amount_p
                    FROM agency_arrivals ar JOIN agencies a ON a.id = ar.agency_id
                    WHERE ar.branch_id = @b AND ar.status = 'POSTED' AND ar.arrival_date BETWEEN @from AND @to
                    GROUP BY ar.agency_id, ar.farmer_name COLLATE NOCASE, COALESCE(ar.village, '') COLLATE NOCASE ORDER BY a.name, ar.farmer_name
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Agency", "agency"), Col("Farmer", "farmer_name"), Col("Village", "village"), Int("Lots", "lots"), Qtl("Quintals", "qty_g"), Money("Amount ₹", "amount_p")]);

            case "agency_outturn":
                // Works like the ginning report but keeps only AGENCY batches and leaves out
                // waste. Billed in looks for an agency bill that lists the batch in
                // agency_bill_work; a batch not yet billed shows blank. Rows are ordered by batch
                // date and then batch id.
                return await TableAsync(def, Period(r), """
                    WITH x AS (
                        SELECT gb.id, gb.batch_no, gb.batch_date, gb.agency_id, gb.input_g, gb.output_g,
                               SUM(CASE WHEN i.category = 'LINT' THEN go.qty_g ELSE 0 END) AS lint_g,
                               SUM(CASE WHEN i.category = 'COTTON_SEED' THEN go.qty_g ELSE 0 END) AS seed_g
                        FROM ginning_batches gb JOIN ginning_outputs go ON go.ginning_batch_id = gb.id JOIN items i ON i.id = go.item_id
                        WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.owner_kind = 'AGENCY' AND gb.batch_date BETWEEN @from AND @to GROUP BY gb.id)
                    SELECT x.batch_no, x.batch_date, a.name AS agency, x.input_g, x.lint_g, x.seed_g, x.input_g - x.output_g AS loss_g,
                           CAST(ROUND(x.lint_g * 10000.0 / x.input_g) AS INTEGER) AS lint_bp, CAST(ROUND(x.seed_g * 10000.0 / x.input_g) AS INTEGER) AS seed_bp,
                           (SELECT ab.bill_no FROM agency_bill_work w JOIN agency_bills ab ON ab.id = w.bill_id WHERE w.ginning_batch_id = x.id) AS bill_no
                    FROM x JOIN agencies a ON a.id = x.agency_id ORDER BY x.batch_date, x.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Batch", "batch_no"), Dt("Date", "batch_date"), Col("Agency", "agency"), Qtl("Sysalor qtl", "input_g"), Qtl("Lint qtl", "lint_g"), Qtl("Seed qtl", "seed_g"),
                     Qtl("Loss qtl", "loss_g"), Pct("Lint %", "lint_bp"), Pct("Seed %", "seed_bp"), Col("Billed in", "bill_no")],
                    ["Compare Lint % with the out-turn the mill guarantees to the agency (Settings → Ginning). The CCI / agency screen shows the shortfall in kg."]);

            case "agency_bills":
                // Recovery is the deduction stored on the bill. GST adds the three tax parts into
                // one column. Net is the stored figure, not computed here.
                return await TableAsync(def, Period(r), """
                    SELECT ab.bill_no, ab.bill_date, a.name AS agency, ab.sysalor_g, ab.bale_count, ab.ginning_p, ab.pressing_p, ab.other_p, ab.taxable_p,
                           ab.cgst_p + ab.sgst_p + ab.igst_p AS gst_p, ab.deduction_p, ab.seed_p, ab.net_p
                    FROM agency_bills ab JOIN agencies a ON a.id = ab.agency_id
                    WHERE ab.branch_id = @b AND ab.status = 'POSTED' AND ab.bill_date BETWEEN @from AND @to ORDER BY ab.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Bill", "bill_no"), Dt("Date", "bill_date"), Col("Agency", "agency"), Qtl("Sysalor qtl", "sysalor_g"), Int("Bales", "bale_count"),
                     Money("Ginning ₹", "ginning_p"), Money("Pressing ₹", "pressing_p"), Money("Other ₹", "other_p"),
                     Money("Taxable ₹", "taxable_p"), Money("GST ₹", "gst_p"), Money("Recovery ₹", "deduction_p"), Money("Seed bought ₹", "seed_p"), Money("Net ₹", "net_p")],
                    ["Net = charges + GST − recoveries (outturn shortfall etc.) − cotton seed bought from the agency."]);

            case "agency_stock":
                // Same shape as the job-work party stock report, but for AGENCY-owned batches, so
                // it joins agencies instead of parties and groups by agency.
                return await TableAsync(def, $"As on {r.AsOn:dd-MM-yyyy}", """
                    SELECT a.name AS agency, i.name || CASE WHEN st.baled = 1 THEN ' bales' ELSE '' END AS item, g.name AS godown,
                           SUM(CASE WHEN st.baled = 1 THEN 1 ELSE 0 END) AS bales, SUM(st.bal) AS qty_g
                    FROM (SELECT m.batch_id, m.godown_id, m.item_id, CASE WHEN b.origin_doc_type = 'PRESSING' THEN 1 ELSE 0 END AS baled, b.agency_id,
                                 SUM(m.qty_in_g - m.qty_out_g) AS bal
                          FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id
                          WHERE m.branch_id = @b AND m.move_date <= @asOn AND b.owner_kind = 'AGENCY'
                          GROUP BY m.batch_id, m.godown_id HAVING bal > 0) st
                    JOIN agencies a ON a.id = st.agency_id JOIN items i ON i.id = st.item_id JOIN godowns g ON g.id = st.godown_id
                    GROUP BY st.agency_id, st.item_id, st.baled, st.godown_id ORDER BY a.name, i.category, item, g.name
                    """, new { b = s.BranchId, asOn = D(r.AsOn) },
                    [Col("Agency", "agency"), Col("Item", "item"), Col("Godown", "godown"), Int("Bales", "bales"), Kg("Kg", "qty_g"), Qtl("Quintals", "qty_g")],
                    ["Stock that belongs to CCI / the agency. It carries no value in the mill's books."]);

            case "daybook":
                // There is one row per voucher line, so a voucher spans several rows. Within a
                // voucher, sorting by credit_p puts lines with zero credit, the debit lines, ahead
                // of the credit lines, and then orders by line id.
                return await TableAsync(def, Period(r), """
                    SELECT v.voucher_date, v.voucher_no, v.voucher_type, a.name AS account, l.debit_p, l.credit_p, v.narration
                    FROM vouchers v JOIN voucher_lines l ON l.voucher_id = v.id JOIN accounts a ON a.id = l.account_id
                    WHERE v.branch_id = @b AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to ORDER BY v.voucher_date, v.id, l.credit_p, l.id
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Dt("Date", "voucher_date"), Col("Voucher", "voucher_no"), Col("Type", "voucher_type"), Col("Account", "account"),
                     Money("Debit ₹", "debit_p"), Money("Credit ₹", "credit_p"), Col("Narration", "narration")]);

            case "ledger":
                // Needs one account, an opening balance and a running balance, so it is built
                // outside TableAsync.
                return await LedgerAsync(def, s, r);

            case "outstanding":
                // Balance is the account's opening_p plus every posted line up to the as-on date,
                // debit minus credit, so a positive balance is owed to the mill. Only PARTY
                // accounts of the session's company are read, across all its branches, and zero
                // balances are dropped. The two DrCr columns read the same bal: a positive balance
                // fills To receive, a negative one fills To pay as a positive figure, and the
                // other cell is 0.
                return await TableAsync(def, $"As on {r.AsOn:dd-MM-yyyy}", """
                    SELECT * FROM (
                      SELECT a.name, p.village, p.phone,
                             a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
                                                     WHERE l.account_id = a.id AND v.status = 'POSTED' AND v.voucher_date <= @asOn), 0) AS bal
                      FROM accounts a LEFT JOIN parties p ON p.id = a.party_id WHERE a.company_id = @c AND a.kind = 'PARTY')
                    WHERE bal <> 0 ORDER BY name
                    """, new { c = s.CompanyId, asOn = D(r.AsOn) },
                    [Col("Party", "name"), Col("Village", "village"), Col("Phone", "phone"), DrCr("To receive ₹", "bal"), DrCr("To pay ₹", "bal", credit: true)]);

            case "trial":
                // Uses the same balance formula as Outstanding, but over every account of the
                // company, sorted by kind and then name. The DrCr pair splits each balance by
                // sign, so the two column totals are the debit and credit sides.
                return await TableAsync(def, $"As on {r.AsOn:dd-MM-yyyy}", """
                    SELECT * FROM (
                      SELECT a.name, a.kind,
                             a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
                                                     WHERE l.account_id = a.id AND v.status = 'POSTED' AND v.voucher_date <= @asOn), 0) AS bal
                      FROM accounts a WHERE a.company_id = @c)
                    WHERE bal <> 0 ORDER BY kind, name
                    """, new { c = s.CompanyId, asOn = D(r.AsOn) },
                    [Col("Account", "name"), Col("Type", "kind"), DrCr("Debit ₹", "bal"), DrCr("Credit ₹", "bal", credit: true)]);

            case "purchase_daily":
                // One row per bill date. Average rate is worked out as in the farmer-wise report,
                // in paise per quintal. Average moisture weights each bill by its net grams and
                // counts a missing moisture as 0. For example, 1,000 kg at 800 bp and 3,000 kg at
                // 1,200 bp give (800 × 1,000,000 + 1,200 × 3,000,000) ÷ 4,000,000 = 1,100 bp,
                // shown as 11.00 %.
                return await TableAsync(def, Period(r), """
                    SELECT kp.bill_date, COUNT(*) AS bills, SUM(kp.bags) AS bags, SUM(kp.net_g) AS net_g, SUM(kp.amount_p) AS amount_p, SUM(kp.payable_p) AS payable_p,
                           CAST(ROUND(SUM(kp.amount_p) * 100000.0 / SUM(kp.net_g)) AS INTEGER) AS avg_rate_p,
                           CAST(ROUND(SUM(COALESCE(kp.moisture_bp, 0) * 1.0 * kp.net_g) / SUM(kp.net_g)) AS INTEGER) AS avg_moisture_bp
                    FROM sysalor_purchases kp
                    WHERE kp.branch_id = @b AND kp.status = 'POSTED' AND kp.bill_date BETWEEN @from AND @to
                    GROUP BY kp.bill_date ORDER BY kp.bill_date
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Dt("Date", "bill_date"), Int("Bills", "bills"), Int("Bags", "bags"), Qtl("Net qtl", "net_g"), Money("Amount ₹", "amount_p"),
                     Money("Payable ₹", "payable_p"), Money("Avg rate/qtl", "avg_rate_p", false), Pct("Avg moisture %", "avg_moisture_bp")],
                    ["Average rate = amount ÷ net quintals. Average moisture is weighted by net weight."]);

            case "purchase_variety":
                // Grouping is by item and variety ids. A bill with no variety shows the item name
                // and forms its own group, apart from bills of that item that have a variety.
                // Largest net quantity comes first.
                return await TableAsync(def, Period(r), """
                    SELECT COALESCE(v.name, i.name) AS variety, COUNT(*) AS bills, SUM(kp.net_g) AS net_g, SUM(kp.amount_p) AS amount_p,
                           CAST(ROUND(SUM(kp.amount_p) * 100000.0 / SUM(kp.net_g)) AS INTEGER) AS avg_rate_p,
                           CAST(ROUND(SUM(COALESCE(kp.moisture_bp, 0) * 1.0 * kp.net_g) / SUM(kp.net_g)) AS INTEGER) AS avg_moisture_bp
                    FROM sysalor_purchases kp JOIN items i ON i.id = kp.item_id LEFT JOIN varieties v ON v.id = kp.variety_id
                    WHERE kp.branch_id = @b AND kp.status = 'POSTED' AND kp.bill_date BETWEEN @from AND @to
                    GROUP BY kp.item_id, kp.variety_id ORDER BY SUM(kp.net_g) DESC
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Variety", "variety"), Int("Bills", "bills"), Qtl("Net qtl", "net_g"), Money("Amount ₹", "amount_p"),
                     Money("Avg rate/qtl", "avg_rate_p", false), Pct("Avg moisture %", "avg_moisture_bp")]);

            case "bale_sales":
                // One row per bale on a posted invoice. rate_basis_g is the number of grams the
                // line's rate is quoted for: 100000 is shown as 'qtl' and any other basis as
                // 'candy'. Value is bale grams × rate ÷ basis, rounded to whole paise. For
                // example, 170,000 g at 700,000 paise per quintal gives 1,190,000 paise,
                // ₹11,900.00.
                return await TableAsync(def, Period(r), """
                    SELECT si.invoice_no, si.invoice_date, p.name AS buyer, bl.bale_no, gr.name AS grade, v.name AS variety, slb.qty_g,
                           l.rate_p, CASE WHEN l.rate_basis_g = 100000 THEN 'qtl' ELSE 'candy' END AS unit,
                           CAST(ROUND(slb.qty_g * 1.0 * l.rate_p / l.rate_basis_g) AS INTEGER) AS value_p
                    FROM sales_line_bales slb JOIN sales_invoice_lines l ON l.id = slb.line_id JOIN sales_invoices si ON si.id = l.invoice_id
                    JOIN parties p ON p.id = si.customer_id JOIN bales bl ON bl.id = slb.bale_id
                    LEFT JOIN grades gr ON gr.id = bl.grade_id LEFT JOIN varieties v ON v.id = bl.variety_id
                    WHERE si.branch_id = @b AND si.status = 'POSTED' AND si.invoice_date BETWEEN @from AND @to ORDER BY si.id, bl.bale_no
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Col("Invoice", "invoice_no"), Dt("Date", "invoice_date"), Col("Buyer", "buyer"), Col("Bale no", "bale_no"),
                     Col("Grade", "grade"), Col("Variety", "variety"), Kg("Kg", "qty_g"), Money("Rate ₹", "rate_p", false), Col("Per", "unit"), Money("Value ₹", "value_p")],
                    ["Value = bale kg × rate (per quintal or per candy), before GST."]);

            // Days come from a union, so a day with only ginning or only pressing still appears.
            // Recovery is NULL, shown 0, on a day without sysalor. Waste here is every output that
            // is neither lint nor seed. Opening pressings are left out.
            case "daily_production":
                // Ginning figures are grouped by batch date. Each output sum is a correlated
                // subquery per batch, so a batch with no output rows still adds its input and its
                // loss, which the ginning report's inner join would drop. Pressings give bales and
                // bale weight per press date. On a day found in only one CTE, the left join fills
                // the other CTE's columns with NULL, which numeric columns show as 0.
                return await TableAsync(def, Period(r), """
                    WITH g AS (
                        SELECT gb.batch_date AS d, SUM(gb.input_g) AS sysalor_g, SUM(gb.input_g - gb.output_g) AS loss_g,
                               SUM((SELECT COALESCE(SUM(o.qty_g), 0) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'LINT')) AS lint_g,
                               SUM((SELECT COALESCE(SUM(o.qty_g), 0) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'COTTON_SEED')) AS seed_g,
                               SUM((SELECT COALESCE(SUM(o.qty_g), 0) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category NOT IN ('LINT','COTTON_SEED'))) AS waste_g
                        FROM ginning_batches gb WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.batch_date BETWEEN @from AND @to GROUP BY gb.batch_date),
                    p AS (
                        SELECT press_date AS d, SUM(bale_count) AS bales, SUM(output_g) AS bale_g FROM bale_pressings
                        WHERE branch_id = @b AND status = 'POSTED' AND is_opening = 0 AND press_date BETWEEN @from AND @to GROUP BY press_date),
                    days AS (SELECT d FROM g UNION SELECT d FROM p)
                    SELECT days.d, g.sysalor_g, g.lint_g, g.seed_g, g.waste_g, g.loss_g,
                           CASE WHEN g.sysalor_g > 0 THEN CAST(ROUND(g.lint_g * 10000.0 / g.sysalor_g) AS INTEGER) END AS lint_bp,
                           CASE WHEN g.sysalor_g > 0 THEN CAST(ROUND(g.seed_g * 10000.0 / g.sysalor_g) AS INTEGER) END AS seed_bp,
                           p.bales, p.bale_g
                    FROM days LEFT JOIN g ON g.d = days.d LEFT JOIN p ON p.d = days.d ORDER BY days.d
                    """, new { b = s.BranchId, from = D(r.From), to = D(r.To) },
                    [Dt("Date", "d"), Qtl("Sysalor qtl", "sysalor_g"), Qtl("Lint qtl", "lint_g"), Qtl("Seed qtl", "seed_g"), Qtl("Waste qtl", "waste_g"),
                     Qtl("Loss qtl", "loss_g"), Pct("Lint %", "lint_bp"), Pct("Seed %", "seed_bp"), Int("Bales", "bales"), Qtl("Bale qtl", "bale_g")],
                    ["All owners together (own, job work, agency). Waste includes short fibre and droppings. Opening bales are not counted as pressed."]);

            case "season_summary":
                // Picks the season by id or by the as-on date; From and To are not used.
                return await SeasonSummaryAsync(def, s, r);

            case "pl":
                // Profit & loss reads From and To; the balance sheet below reads only AsOn.
                return await ProfitLossAsync(def, s, r);
            case "bs":
                return await BalanceSheetAsync(def, s, r);
            // Reached only by a catalogue key that has no case above.
            default: throw new BusinessRuleException("Unknown report.");
        }
    }

    // ---------------------------------------------------------------- helpers

    private static ReportColumn Col(string h, string f)                  => new(h, f, ColKind.Text);
    /// <summary>
    /// Dt and Pct, like Col, pass no total flag, so date and percent columns rely on ReportColumn's
    /// own default.
    /// </summary>
    private static ReportColumn Dt(string h, string f)                   => new(h, f, ColKind.Date);
    /// <summary>
    /// Int, Kg, Qtl and Money columns are totalled unless false is passed. Rates, averages and
    /// per-row readings pass false because their sum means nothing.
    /// </summary>
    private static ReportColumn Int(string h, string f, bool total = true) => new(h, f, ColKind.Int, total);
    private static ReportColumn Kg(string h, string f, bool total = true)  => new(h, f, ColKind.Kg, total);
    private static ReportColumn Qtl(string h, string f, bool total = true) => new(h, f, ColKind.Qtl, total);
    private static ReportColumn Money(string h, string f, bool total = true) => new(h, f, ColKind.Money, total);
    private static ReportColumn Pct(string h, string f)                  => new(h, f, ColKind.Percent);
    /// <summary>
    /// The side is carried in the field: '+' keeps debit balances and '-' keeps credit balances as
    /// positive figures. Convert strips the sign to find the alias and uses it to choose the side.
    /// Both sides are always totalled.
    /// </summary>
    private static ReportColumn DrCr(string h, string f, bool credit = false) => new(h, (credit ? "-" : "+") + f, ColKind.Money, true);

    /// <summary>
    /// Converts one raw row value into the cell value for one column, scaled into its display unit.
    /// </summary>
    private static object? Convert(ReportColumn c, IDictionary<string, object> row)
    {
        // Removes the sign that DrCr adds, leaving the SQL alias.
        var key = c.Field.TrimStart('+', '-');
        // A missing alias leaves v as null instead of throwing, so it is handled like a NULL
        // value.
        row.TryGetValue(key, out var v);
        // A NULL numeric value becomes 0, so every numeric cell is a decimal and can be summed.
        // Text and date columns get null and show blank.
        if (v is null || v is DBNull) return c.IsNumeric ? 0m : null;
        if (c.Field[0] is '+' or '-')                                   // debit/credit balance: positive = debit
        {
            var bal = System.Convert.ToInt64(v, CultureInfo.InvariantCulture);
            // Whole paise are converted to rupees. For example, a balance of −12,345 gives 123.45
            // in the '-' column and 0 in the '+' column, while a balance of 500 gives 5.00 in the
            // '+' column.
            return c.Field[0] == '-' ? (bal < 0 ? -bal / 100m : 0m) : (bal > 0 ? bal / 100m : 0m);
        }
        // Kg divides grams by 1,000 and Qtl by 100,000, since a quintal is 100 kg. Money divides
        // paise by 100. Percent divides basis points by 100, so 3400 becomes 34.00. Int is passed
        // through as a decimal. Date and text values fall to the default branch and come back as
        // strings, so a date cell holds the stored yyyy-MM-dd text.
        return c.Kind switch
        {
            ColKind.Int   => System.Convert.ToDecimal(v, CultureInfo.InvariantCulture),
            ColKind.Kg    => System.Convert.ToInt64(v, CultureInfo.InvariantCulture) / 1000m,
            ColKind.Qtl   => System.Convert.ToInt64(v, CultureInfo.InvariantCulture) / 100000m,
            ColKind.Money => System.Convert.ToInt64(v, CultureInfo.InvariantCulture) / 100m,
            ColKind.Percent => System.Convert.ToInt64(v, CultureInfo.InvariantCulture) / 100m,
            _             => System.Convert.ToString(v, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Builds the footer row from the already-converted cells.
    /// </summary>
    private static object?[]? TotalsOf(IReadOnlyList<ReportColumn> cols, IReadOnlyList<object?[]> rows)
    {
        // No totals row is built when no column asks for one or when the report has no rows.
        if (!cols.Any(c => c.Total) || rows.Count == 0) return null;
        var totals = new object?[cols.Count];
        // The first cell is labelled Total. This only holds because no column list here totals its
        // first column; every list starts with a text or date column.
        totals[0] = "Total";
        for (var i = 0; i < cols.Count; i++)
            if (cols[i].Total) totals[i] = rows.Sum(r => r[i] is decimal d ? d : 0m);
        return totals;
    }

    /// <summary>
    /// Shared path for every plain SQL report. It takes the catalogue entry, the subtitle, the
    /// query with its parameters, the columns and optional notes.
    /// </summary>
    private async Task<ReportResult> TableAsync(ReportDefinition def, string subtitle, string sql, object args,
        IReadOnlyList<ReportColumn> cols, IReadOnlyList<string>? notes = null)
    {
        // The connection is disposed when the method returns, after the rows have been read.
        await using var conn = await _db.OpenAsync();
        var raw = await conn.QueryAsync(sql, args);
        // The cast works because Dapper's dynamic rows implement IDictionary<string, object>. Each
        // output row is an array in the same order as cols, which is what TotalsOf indexes by.
        var rows = raw.Select(x => (IDictionary<string, object>)x).Select(x => cols.Select(c => Convert(c, x)).ToArray()).ToList();
        // Notes default to an empty list, so the result never carries null notes.
        return new ReportResult(def.Title, subtitle, cols, rows, TotalsOf(cols, rows), notes ?? Array.Empty<string>());
    }

    // ---------------------------------------------------------------- special reports

    private async Task<ReportResult> SeasonSummaryAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        await using var conn = await _db.OpenAsync();

        // The season picked on the Reports page, or else the one the date falls in.
        (long Id, string? Name, string? FromDate, string? ToDate) season;
        // A positive SeasonId picks that season, limited to the session's company. Otherwise the
        // season whose range contains the as-on date is used, and if ranges overlap the one
        // starting latest wins.
        if (r.SeasonId is { } sid && sid > 0)
            season = await conn.QuerySingleOrDefaultAsync<(long, string?, string?, string?)>(
                "SELECT id, name, from_date, to_date FROM seasons WHERE id = @sid AND company_id = @c",
                new { sid, c = s.CompanyId });
        else
            season = await conn.QuerySingleOrDefaultAsync<(long, string?, string?, string?)>(
                "SELECT id, name, from_date, to_date FROM seasons WHERE company_id = @c AND @d BETWEEN from_date AND to_date ORDER BY from_date DESC LIMIT 1",
                new { c = s.CompanyId, d = D(r.AsOn) });
        // When no row is found, Dapper returns the default tuple, zero and three nulls. That is
        // how a missing season is detected.
        if (season.Id == 0 && season.Name is null && season.FromDate is null && season.ToDate is null)
            throw new BusinessRuleException("Select the cotton season (Masters → Cotton seasons).");

        // One pass over the stock ledger, grouped by document type, owner, category and whether baled.
        var moves = (await conn.QueryAsync<(string DocType, string OwnerKind, string Category, long Baled, long Opening, long InG, long OutG, long Batches)>(
            """
            SELECT m.doc_type, sb.owner_kind, i.category,
                   CASE WHEN sb.origin_doc_type = 'PRESSING' THEN 1 ELSE 0 END AS baled,
                   CASE WHEN m.doc_type = 'PRESSING' AND EXISTS (SELECT 1 FROM bale_pressings bp WHERE bp.id = m.doc_id AND bp.is_opening = 1) THEN 1 ELSE 0 END AS opening,
                   SUM(m.qty_in_g), SUM(m.qty_out_g), COUNT(DISTINCT m.batch_id)
            FROM stock_movements m JOIN stock_batches sb ON sb.id = m.batch_id JOIN items i ON i.id = m.item_id
            WHERE m.branch_id = @b AND m.move_date BETWEEN @from AND @to
            GROUP BY m.doc_type, sb.owner_kind, i.category, baled, opening
            """, new { b = s.BranchId, from = season.FromDate, to = season.ToDate })).ToList();
        // This order fixes the Own, Job work and Agency quantity columns on every line.
        string[] owners = ["OWN", "JOBWORK", "AGENCY"];

        // What is in stock on the last day of the season.
        var stock = (await conn.QueryAsync<(string OwnerKind, string Category, long Baled, long Packets, long Bal)>(
            """
            SELECT x.owner_kind, x.category, x.baled, COUNT(*), SUM(x.bal) FROM (
                SELECT sb.owner_kind, i.category, CASE WHEN sb.origin_doc_type = 'PRESSING' THEN 1 ELSE 0 END AS baled, SUM(m.qty_in_g - m.qty_out_g) AS bal
                FROM stock_movements m JOIN stock_batches sb ON sb.id = m.batch_id JOIN items i ON i.id = m.item_id
                WHERE m.branch_id = @b AND m.move_date <= @to GROUP BY m.batch_id HAVING bal > 0) x
            GROUP BY x.owner_kind, x.category, x.baled
            """, new { b = s.BranchId, to = season.ToDate })).ToList();

        // Rows are built by hand as six cells each (label, bales, own, job work, agency, total)
        // and never go through Convert.
        var rows = new List<object?[]>();

        // One line: quintals per owner and in total, and the number of bales when asked for.
        void Line(string label, Func<string, (long pkts, long g)> f, bool showPackets = false)
        {
            // Each owner is evaluated in the order of owners, so vals[0], vals[1] and vals[2] are
            // own, job work and agency.
            var vals = owners.Select(f).ToList();
            // Headings are added unconditionally, so a heading can stand with no lines under it
            // when every line in its section is skipped.
            if (vals.All(x => x.g == 0 && x.pkts == 0)) return;          // skip a line with nothing in it
            // The Bales cell is filled only on lines that ask for it. Quantities are grams divided
            // by 100,000, giving quintals, and the last cell adds all three owners.
            rows.Add([label, showPackets ? vals.Sum(x => x.pkts) : (decimal?)null,
                      vals[0].g / 100000m, vals[1].g / 100000m, vals[2].g / 100000m, vals.Sum(x => x.g) / 100000m]);
        }

        (long pkts, long g) Stock(string owner, Func<string, long, bool> p) =>
            (stock.Where(x => x.OwnerKind == owner && p(x.Category, x.Baled)).Sum(x => x.Packets),
             stock.Where(x => x.OwnerKind == owner && p(x.Category, x.Baled)).Sum(x => x.Bal));

        // Quantity moved in / out for one owner, with the number of stock batches it touched.
        (long pkts, long g) MovedIn(string owner, Func<(string DocType, string OwnerKind, string Category, long Baled, long Opening, long InG, long OutG, long Batches), bool> p) =>
            (moves.Where(x => x.OwnerKind == owner && p(x)).Sum(x => x.Batches),
             moves.Where(x => x.OwnerKind == owner && p(x)).Sum(x => x.InG));

        (long pkts, long g) MovedOut(string owner, Func<(string DocType, string OwnerKind, string Category, long Baled, long Opening, long InG, long OutG, long Batches), bool> p) =>
            (moves.Where(x => x.OwnerKind == owner && p(x)).Sum(x => x.Batches),
             moves.Where(x => x.OwnerKind == owner && p(x)).Sum(x => x.OutG));

        // Sysalor.
        rows.Add(["SYSALOR", null, null, null, null, null]);
        Line("Opening stock", o => MovedIn(o, x => x.DocType == "OPENING" && x.Category == "SYSALOR"));
        Line("Arrived (purchase / job work / agency)", o => MovedIn(o, x => new[] { "PURCHASE", "JOBWORK_RECEIPT", "AGENCY_ARRIVAL" }.Contains(x.DocType) && x.Category == "SYSALOR"));
        // Ginning consumes sysalor, so this line takes the out side of ginning movements, while
        // the output lines below take the in side.
        Line("Ginned", o => MovedOut(o, x => x.DocType == "GINNING" && x.Category == "SYSALOR"));

        // Ginning output.
        rows.Add(["GINNING OUTPUT", null, null, null, null, null]);
        Line("Lint", o => MovedIn(o, x => x.DocType == "GINNING" && x.Category == "LINT"));
        Line("Cotton seed", o => MovedIn(o, x => x.DocType == "GINNING" && x.Category == "COTTON_SEED"));
        Line("Waste / short fibre / droppings", o => MovedIn(o, x => x.DocType == "GINNING" && new[] { "WASTE", "SHORT_FIBRE", "DROPPINGS" }.Contains(x.Category)));

        // Bales.
        rows.Add(["BALES", null, null, null, null, null]);
        // The opening flag from the movement query is set only on pressing movements whose
        // pressing is an opening entry. It separates bales entered as opening stock from bales
        // actually pressed. For movements, the Bales count adds the distinct batches in each
        // matching group.
        Line("Opening bales entered", o => MovedIn(o, x => x.DocType == "PRESSING" && x.Baled == 1 && x.Opening == 1), showPackets: true);
        Line("Pressed", o => MovedIn(o, x => x.DocType == "PRESSING" && x.Baled == 1 && x.Opening == 0), showPackets: true);
        // Only baled batches are counted here. Loose seed, lint and other stock going out appear
        // on the lines below.
        Line("Sold / delivered / dispatched", o => MovedOut(o, x => new[] { "SALES", "JOBWORK_DELIVERY", "AGENCY_DISPATCH" }.Contains(x.DocType) && x.Baled == 1), showPackets: true);

        // Gone out loose.
        rows.Add(["GONE OUT (LOOSE)", null, null, null, null, null]);
        Line("Cotton seed sold / delivered", o => MovedOut(o, x => new[] { "SALES", "JOBWORK_DELIVERY", "AGENCY_DISPATCH" }.Contains(x.DocType) && x.Category == "COTTON_SEED"));
        // Seed that the mill buys on job-work or agency bills leaves the owner's stock through the
        // bill document, so it is taken from the out side of those bill types.
        Line("Seed bought by the mill on bills", o => MovedOut(o, x => new[] { "JOBWORK_BILL", "AGENCY_BILL" }.Contains(x.DocType) && x.Category == "COTTON_SEED"));
        // Bales are counted on the Bales line above, so only loose stock other than sysalor and seed
        // is taken here.
        Line("Lint / waste / other sold / delivered", o => MovedOut(o, x => new[] { "SALES", "JOBWORK_DELIVERY", "AGENCY_DISPATCH" }.Contains(x.DocType) && x.Baled == 0 && x.Category is not ("SYSALOR" or "COTTON_SEED")));

        // In stock at the end of the season.
        rows.Add([$"IN STOCK ON {DateOnly.ParseExact(season.ToDate!, "yyyy-MM-dd"):dd-MM-yyyy}", null, null, null, null, null]);
        // Stock lines read the season-end balances, in which each batch with a positive balance
        // counts as one packet.
        Line("Sysalor", o => Stock(o, (c, _) => c == "SYSALOR"));
        // Takes every baled batch whatever its item category and counts one per batch.
        Line("Bales", o => Stock(o, (_, b) => b == 1), showPackets: true);
        Line("Loose lint", o => Stock(o, (c, b) => c == "LINT" && b == 0));
        Line("Cotton seed", o => Stock(o, (c, _) => c == "COTTON_SEED"));
        // Takes every category except sysalor, lint and cotton seed, whether baled or loose.
        Line("Waste / other", o => Stock(o, (c, _) => !new[] { "SYSALOR", "LINT", "COTTON_SEED" }.Contains(c)));

        // Season recovery adds all owners together. Example: 1,000 qtl of sysalor ginned and 340 qtl
        // of lint give lint 34.00 %.
        var sysalorIn = moves.Where(x => x.DocType == "GINNING" && x.Category == "SYSALOR").Sum(x => x.OutG);
        // Lint and seed are the in side of ginning movements, and sysalor is the out side, added
        // over all owners.
        var lintIn = moves.Where(x => x.DocType == "GINNING" && x.Category == "LINT").Sum(x => x.InG);
        var seedIn = moves.Where(x => x.DocType == "GINNING" && x.Category == "COTTON_SEED").Sum(x => x.InG);

        var notes = new List<string> { "Quantities in quintals. In stock is the balance on the last day of the season (or today, if the season is still running)." };
        // Skipped when no sysalor was ginned, so there is never a division by zero. Insert at
        // index 0 puts the recovery note first.
        if (sysalorIn > 0)
            notes.Insert(0, $"Recovery for the season: lint {(lintIn * 100m / sysalorIn):0.00} %, seed {(seedIn * 100m / sysalorIn):0.00} %.");

        // Rows are built directly, so these fields are never looked up. There are no totals
        // because the rows mix sysalor, output and stock figures.
        var cols = new List<ReportColumn> { Col("Particulars", "p"), Int("Bales", "n", false), Qtl("Own qtl", "o", false),
            Qtl("Job work qtl", "j", false), Qtl("Agency qtl", "a", false), Qtl("Total qtl", "t", false) };
        // The season name goes into the title. Both season dates are parsed back from yyyy-MM-dd
        // into dd-MM-yyyy, so a season row needs both dates set.
        return new ReportResult($"{def.Title} — {season.Name}",
            $"{DateOnly.ParseExact(season.FromDate!, "yyyy-MM-dd"):dd-MM-yyyy} to {DateOnly.ParseExact(season.ToDate!, "yyyy-MM-dd"):dd-MM-yyyy}", cols, rows, null, notes);
    }

    /// <summary>
    /// Account statement for one account, with an opening balance and a running balance after each
    /// posted line in the range.
    /// </summary>
    private async Task<ReportResult> LedgerAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        // Without an account there is nothing to list, so the request fails before any connection
        // is opened.
        if (r.AccountId is not { } accountId) throw new BusinessRuleException("Select the account.");
        await using var conn = await _db.OpenAsync();

        // The account must belong to the session's company.
        var acc = await conn.QuerySingleOrDefaultAsync<(string? Name, long CompanyId, long Opening)>(
            "SELECT name, company_id, opening_p FROM accounts WHERE id = @id", new { id = accountId });
        // No row comes back as the default tuple. An account that belongs to another company gets
        // the same "not found" message as a missing one.
        if ((acc.Name is null && acc.CompanyId == 0 && acc.Opening == 0) || acc.CompanyId != s.CompanyId) throw new BusinessRuleException("Account not found.");

        // Posted lines before From are summed, so the opening row includes all earlier activity as
        // well as the account's own opening_p. With no such lines the sum is 0.
        var before = await conn.ExecuteScalarAsync<long>("""
            SELECT COALESCE(SUM(l.debit_p - l.credit_p), 0) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
            WHERE l.account_id = @id AND v.status = 'POSTED' AND v.voucher_date < @from
            """, new { id = accountId, from = D(r.From) });

        // Particulars lists the names of the voucher's other accounts, joined by ', '. Entries are
        // ordered by voucher date and then voucher id.
        var entries = await conn.QueryAsync<(string Date, string No, string Others, string Narration, long Dr, long Cr)>("""
            SELECT v.voucher_date, v.voucher_no,
                   (SELECT group_concat(a.name, ', ') FROM voucher_lines o JOIN accounts a ON a.id = o.account_id WHERE o.voucher_id = v.id AND o.account_id <> l.account_id),
                   v.narration, l.debit_p, l.credit_p
            FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
            WHERE l.account_id = @id AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to ORDER BY v.voucher_date, v.id
            """, new { id = accountId, from = D(r.From), to = D(r.To) });

        // These fields are never looked up, because the rows below are built directly.
        var cols = new List<ReportColumn>
        {
            Dt("Date", "d"), Col("Voucher", "n"), Col("Particulars", "o"), Col("Narration", "x"),
            Money("Debit ₹", "dr", true), Money("Credit ₹", "cr", true), Col("Balance", "b")
        };
        // Running balance in paise, with debit as positive. For example, opening 10,000, then a
        // debit of 5,000, then a credit of 20,000 gives 15,000 and then −5,000, shown with "Cr".
        var bal = acc.Opening + before;
        // The opening row puts 0 in both money columns, so the debit and credit totals cover only
        // the period.
        var rows = new List<object?[]> { new object?[] { null, "", "Opening balance", null, 0m, 0m, BalanceText(bal) } };
        foreach (var e in entries)
        {
            // The balance is updated before the row is added, so each row shows the balance after
            // its own line.
            bal += e.Dr - e.Cr;
            rows.Add(new object?[] { e.Date, e.No, e.Others, e.Narration, e.Dr / 100m, e.Cr / 100m, BalanceText(bal) });
        }
        // Debit and credit totals are the period movements. The balance cell repeats the closing
        // balance.
        var totals = new object?[] { "Total", null, null, null, rows.Sum(x => (decimal)x[4]!), rows.Sum(x => (decimal)x[5]!), BalanceText(bal) };
        // The title carries the account name; the subtitle is the date range.
        return new ReportResult($"{def.Title} — {acc.Name}", Period(r), cols, rows, totals, Array.Empty<string>());
    }

    /// <summary>
    /// Balance sheet on one date. The profit or loss is derived from stock and the P&amp;L accounts
    /// rather than read from an account, and any mismatch is put on a difference line.
    /// </summary>
    private async Task<ReportResult> BalanceSheetAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        await using var conn = await _db.OpenAsync();
        // The as-on date is formatted once and reused by all three queries. All three cover every
        // branch of the company.
        var asOn = D(r.AsOn);

        // The balance of every account on the date.
        var accounts = (await conn.QueryAsync<(string Kind, string Name, long Bal)>("""
            SELECT a.kind, a.name,
                   a.opening_p + COALESCE((SELECT SUM(l.debit_p - l.credit_p) FROM voucher_lines l JOIN vouchers v ON v.id = l.voucher_id
                                           WHERE l.account_id = a.id AND v.status = 'POSTED' AND v.voucher_date <= @asOn), 0) AS bal
            FROM accounts a WHERE a.company_id = @c ORDER BY a.kind, a.name
            """, new { c = s.CompanyId, asOn })).Where(a => a.Bal != 0).ToList();

        // Closing stock at cost, and the part of it brought in as opening stock or opening bales.
        var stock = await conn.ExecuteScalarAsync<long>("""
            SELECT COALESCE(SUM(CASE WHEN m.qty_in_g > 0 THEN m.value_p ELSE -m.value_p END), 0) FROM stock_movements m
            JOIN branches b ON b.id = m.branch_id WHERE b.company_id = @c AND m.move_date <= @asOn
            """, new { c = s.CompanyId, asOn });
        // Value of the stock brought in as opening entries, or as pressings marked as opening. It
        // is taken out of the closing stock in the profit below and shown on the liabilities side
        // instead.
        var openingStock = await conn.ExecuteScalarAsync<long>("""
            SELECT COALESCE(SUM(m.value_p), 0) FROM stock_movements m JOIN branches b ON b.id = m.branch_id
            WHERE b.company_id = @c AND m.move_date <= @asOn AND m.qty_in_g > 0
              AND (m.doc_type = 'OPENING' OR (m.doc_type = 'PRESSING' AND m.doc_id IN (SELECT id FROM bale_pressings WHERE is_opening = 1)))
            """, new { c = s.CompanyId, asOn });

        // Profit to date: closing stock less opening stock less the net of the income and expense accounts.
        string[] pl = ["PURCHASE", "SALES", "DIRECT_EXPENSE", "INDIRECT_EXPENSE", "DIRECT_INCOME", "INDIRECT_INCOME"];
        // Profit to date is closing stock minus opening stock minus the summed P&L balances, in
        // which credits are negative. For example, stock 500,000, opening stock 100,000, sales
        // −900,000 and purchases 600,000 give 500,000 − 100,000 − (−300,000) = 700,000 profit.
        var plBal = stock - openingStock - accounts.Where(a => pl.Contains(a.Kind)).Sum(a => a.Bal);

        // P&L accounts are left out because plBal already covers them as a single line.
        var lines = accounts.Where(a => !pl.Contains(a.Kind)).ToList();          // the P&L is shown as one line below
        var rows = new List<object?[]>();
        // Running side totals in paise. They are used for the difference line and for the footer.
        long liab = 0, assets = 0;

        // Amounts go into the second cell for liabilities and the third for assets, and are added
        // to that side's total.
        void AddLiab(string label, long v) { rows.Add(new object?[] { label, v / 100m, null }); liab += v; }
        void AddAsset(string label, long v) { rows.Add(new object?[] { label, null, v / 100m }); assets += v; }
        void Head(string label) => rows.Add(new object?[] { label, null, null });
        // Liability sections pass −Bal, so a credit balance, which is negative, shows as a
        // positive liability. Asset sections show Bal as it is.
        void Section(string head, IEnumerable<(string Kind, string Name, long Bal)> list, bool liability)
        {
            var section = list.ToList();
            // An empty section adds nothing, not even its heading.
            if (section.Count == 0) return;
            Head(head);
            foreach (var a in section)
                if (liability) AddLiab("  " + a.Name, -a.Bal); else AddAsset("  " + a.Name, a.Bal);
        }

        Head("LIABILITIES");
        // Capital and loans take every non-zero balance whatever its sign. Party, tax and other
        // accounts are split by sign between the two sides.
        Section("Capital", lines.Where(a => a.Kind == "CAPITAL"), true);
        // The opening stock value sits with capital, matching its share of closing stock on the
        // assets side.
        if (openingStock != 0) AddLiab("  Stock brought in at the start", openingStock);
        // A loss keeps its negative sign on the liabilities side, which lowers the liabilities
        // total.
        AddLiab(plBal >= 0 ? "  Profit to date" : "  Loss to date", plBal);
        Section("Loans", lines.Where(a => a.Kind == "LOAN"), true);
        Section("Sundry creditors", lines.Where(a => a.Kind == "PARTY" && a.Bal < 0), true);
        Section("Duties & taxes payable", lines.Where(a => a.Kind == "DUTIES_TAXES" && a.Bal < 0), true);
        Section("Other liabilities", lines.Where(a => a.Kind == "OTHER" && a.Bal < 0), true);

        Head("ASSETS");
        Section("Fixed assets", lines.Where(a => a.Kind == "FIXED_ASSET"), false);
        Head("Stock in hand (at cost)");
        // Closing stock is always shown, even when it is 0.
        AddAsset("  Closing stock", stock);
        Section("Sundry debtors", lines.Where(a => a.Kind == "PARTY" && a.Bal > 0), false);
        Section("Cash in hand", lines.Where(a => a.Kind == "CASH"), false);
        Section("Bank", lines.Where(a => a.Kind == "BANK"), false);
        Section("Tax credit", lines.Where(a => a.Kind == "DUTIES_TAXES" && a.Bal > 0), false);
        Section("Other assets", lines.Where(a => a.Kind == "OTHER" && a.Bal > 0), false);

        var diff = assets - liab;                       // opening balances that do not agree
        // The difference goes on the short side so that both totals agree. For example, assets
        // 1,000,000 against liabilities 990,000 adds 10,000 to liabilities.
        if (diff != 0)
        {
            if (diff > 0) AddLiab("Difference in opening balances", diff);
            else AddAsset("Difference in opening balances", -diff);
        }

        // The totals row is built by hand, because TotalsOf is not used here.
        object?[] totals = ["Total", liab / 100m, assets / 100m];
        var cols = new List<ReportColumn> { Col("Particulars", "p"), Money("Liabilities ₹", "l", false), Money("Assets ₹", "a", false) };
        return new ReportResult(def.Title, $"As on {r.AsOn:dd-MM-yyyy}", cols, rows, totals,
            [
                "Stock is valued at cost from the stock ledger; job work and agency stock carry no value. Depreciation is not included.",
                "A difference line means the opening balances entered in Accounts do not agree. Correct them there."
            ]);
    }

    private async Task<ReportResult> ProfitLossAsync(ReportDefinition def, SessionInfo s, ReportRequest r)
    {
        await using var conn = await _db.OpenAsync();
        // Opening stock is the value of movements dated before From; closing stock is everything
        // up to and including To. Both cover the whole company.
        var openingStock = await StockValueAsync("<", D(r.From));
        var closingStock = await StockValueAsync("<=", D(r.To));

        // The local function is called above its declaration, which C# allows. The operator is
        // always one of the two literals passed in, and the date goes in as a parameter.
        async Task<long> StockValueAsync(string beforeOrOn, string date) =>
            await conn.ExecuteScalarAsync<long>(
                "SELECT COALESCE(SUM(CASE WHEN m.qty_in_g > 0 THEN m.value_p ELSE -m.value_p END), 0) FROM stock_movements m " +
                "JOIN branches b ON b.id = m.branch_id WHERE b.company_id = @c AND m.move_date " + beforeOrOn + " @date", new { c = s.CompanyId, date });

        // Only lines from From to To are summed, with no opening_p. The inner join drops P&L
        // accounts that have no posted line in the period.
        var lines = (await conn.QueryAsync<(string Kind, string Name, long Bal)>("""
            SELECT a.kind, a.name, COALESCE(SUM(l.debit_p - l.credit_p), 0) FROM accounts a
            JOIN voucher_lines l ON l.account_id = a.id JOIN vouchers v ON v.id = l.voucher_id
            WHERE a.company_id = @c AND v.status = 'POSTED' AND v.voucher_date BETWEEN @from AND @to
              AND a.kind IN ('PURCHASE','SALES','DIRECT_EXPENSE','INDIRECT_EXPENSE','DIRECT_INCOME','INDIRECT_INCOME')
            GROUP BY a.id ORDER BY a.kind, a.name
            """, new { c = s.CompanyId, from = D(r.From), to = D(r.To) })).ToList();

        var cols = new List<ReportColumn> { Col("Particulars", "p"), Money("Debit ₹", "dr", false), Money("Credit ₹", "cr", false) };
        var rows = new List<object?[]>();

        // Amounts are turned from paise into rupees here, because these rows never go through
        // Convert.
        void Line(string label, long dr, long cr) => rows.Add([label, dr / 100m, cr / 100m]);
        void Head(string label) => rows.Add([label, null, null]);

        Head("TRADING ACCOUNT");
        Line("Opening stock", openingStock, 0);
        // Purchases and direct expenses are debit balances shown as they are. Sales and direct
        // income are credit balances, negative, and are shown negated on the credit side.
        foreach (var p in lines.Where(l => l.Kind is "PURCHASE" or "DIRECT_EXPENSE")) Line("  " + p.Name, p.Bal, 0);
        foreach (var c in lines.Where(l => l.Kind is "SALES" or "DIRECT_INCOME"))
            Line("  " + c.Name, 0, -c.Bal);
        Line("Closing stock", 0, closingStock);

        var saleCredit = lines.Where(l => l.Kind is "SALES" or "DIRECT_INCOME").Sum(l => l.Bal);
        var purchaseDebit = lines.Where(l => l.Kind is "PURCHASE" or "DIRECT_EXPENSE").Sum(l => l.Bal);
        // For example, closing 200,000, sales −900,000, opening 100,000 and purchases 600,000 give
        // 200,000 + 900,000 − 700,000 = 400,000 gross profit.
        var gross = closingStock - saleCredit - (openingStock + purchaseDebit);
        // Gross profit is carried on the credit side. A gross loss stays there as a negative
        // figure.
        Line(gross >= 0 ? "Gross profit" : "Gross loss", 0, gross);

        Head("PROFIT & LOSS ACCOUNT");
        foreach (var e in lines.Where(l => l.Kind == "INDIRECT_EXPENSE")) Line("  " + e.Name, e.Bal, 0);
        // Indirect income is a credit balance, so it is negated to show as a positive credit.
        foreach (var i in lines.Where(l => l.Kind == "INDIRECT_INCOME")) Line("  " + i.Name, 0, -i.Bal);
        // Indirect expenses and income are netted with their signs. For example, expenses 50,000
        // and income −10,000 reduce 400,000 gross to 360,000 net.
        var net = gross - lines.Where(l => l.Kind is "INDIRECT_EXPENSE" or "INDIRECT_INCOME").Sum(l => l.Bal);
        Line(net >= 0 ? "NET PROFIT" : "NET LOSS", 0, net);

        // No totals row is added, because the two columns are not meant to balance line by line.
        return new ReportResult(def.Title, Period(r), cols, rows, null,
            ["Stock is valued at cost (purchase value carried through ginning by weight). By-product pricing and depreciation are not included yet."]);
    }

    /// A balance as an amount followed by "Dr" or "Cr".
    internal static string BalanceText(long p) => p == 0 ? "0.00" : $"{new Money(Math.Abs(p))} {(p > 0 ? "Dr" : "Cr")}";
}
