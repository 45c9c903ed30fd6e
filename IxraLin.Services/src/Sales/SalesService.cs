/*
 * Manages sales invoices: it lists completed outward-sales weighments that have no posted invoice,
 * lists own unbaled stock that can be sold, loads invoices with their lines, and quotes GST
 * without writing anything. SaveAsync runs inside one unit of work. It validates the input, checks
 * the weighment and the customer, and decides intra- or inter-state from the seller's and buyer's
 * states. It then fixes each line's weight from picked bales or from the typed kilograms, computes
 * tax with SalesCalc, and writes the header, lines, lot and bale links and stock-out movements
 * before calling Posting.PostSalesAsync. An edit deletes and rewrites its movements and lines
 * behind a row-version check. CancelAsync deletes the movements, marks the row cancelled and posts
 * again.
 */
using System.Globalization;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Weighing;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Sales;

/// <summary>
/// Sales invoicing, usually from a dispatch weighment — the mirror of the purchase invoice.
/// Stock is issued by exact bales or FIFO by lot, the GST split follows the buyer's state
/// against the firm's, and the bill posts to the ledger.
/// </summary>
public class SalesService
{
    /// <summary>
    /// DocHelpers.Require checks these codes. ListAsync and GetAsync check the view code, SaveAsync
    /// checks the create code and CancelAsync checks the cancel code.
    /// </summary>
    public const string ViewPermission   = "SALES.VIEW";
    public const string CreatePermission = "SALES.CREATE";
    public const string CancelPermission = "SALES.CANCEL";

    /// <summary>
    /// Used as the numbering series key and as doc_type on the stock movements this class writes.
    /// The SQL in this class uses the literal 'SALES' for the same value, so both must change
    /// together.
    /// </summary>
    private const string DocType = "SALES";

    private readonly SqliteConnectionFactory _db;
    private readonly NumberingService _numbering;
    private readonly AuditService _audit;
    private readonly ILicenseGuard _license;
    /// <summary>
    /// UtcNow stamps created, modified and movement times. Today sets the date of a new invoice and
    /// picks its financial year.
    /// </summary>
    private readonly IClock _clock;

    public SalesService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
                        ILicenseGuard license, IClock clock)
    {
        _db = db; _numbering = numbering; _audit = audit; _license = license; _clock = clock;
    }

    /// <summary>Dispatch weighments not yet invoiced — the invoice's natural source.
    /// Party and variety come off the gate entry.</summary>
    public virtual async Task<IReadOnlyList<PendingDispatch>> ListPendingDispatchesAsync(SessionInfo s)
    {
        // A weighment is listed only while no POSTED invoice points at it, so cancelling its
        // invoice brings it back here. The LEFT JOIN keeps dispatches whose gate entry has no
        // party, with a null party and name.
        await using var conn = await _db.OpenAsync();
        var rows = await conn.QueryAsync<(long w, string slip, long g, string vehicle, string date, long? party,
                                          string? name, long? item, long? variety, long? bags, long net)>(
            "SELECT w.id, w.slip_no, g.id, g.vehicle_number, w.business_date, g.party_id, p.name, g.item_id, g.variety_id, g.bags, w.net_g\n" +
            "FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id\n" +
            "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = 'OUTWARD_SALES' AND g.status <> 'CANCELLED'\n" +
            "  AND NOT EXISTS (SELECT 1 FROM sales_invoices si WHERE si.weighment_id = w.id AND si.status = 'POSTED')\n" +
            "ORDER BY w.id", new { b = s.BranchId });
        // Bags stay null when the gate entry had none. Net weight is read in grams and returned in
        // kilograms through Weight.
        return rows
            .Select(r => new PendingDispatch(r.w, r.slip, r.g, r.vehicle, r.date, r.party, r.name, r.item, r.variety,
                                             r.bags is null ? null : (int)r.bags, new Weight(r.net).Kg))
            .ToList();
    }

    /// <summary>
    /// What can be sold — positive remaining weight and bags per (item, variety, godown) of own,
    /// unbaled stock. Baled stock is sold by picking its bales.
    ///
    /// <paramref name="editingId"/> — while editing an invoice, its own saved movements are left
    /// out, so the stock it already took counts as available again.
    /// </summary>
    public virtual async Task<IReadOnlyList<SaleableStock>> SaleableStockAsync(SessionInfo s, long editingId = 0)
    {
        // Balances are summed per item, variety and godown over this branch's movements. Three
        // kinds of movement are left out: those of the invoice being edited, those of any batch
        // that has bale rows, and those of batches not owned as OWN. HAVING filters on weight
        // only, so a group with weight left can still have a bag total at or below zero.
        await using var conn = await _db.OpenAsync();
        var rows = await conn.QueryAsync<(long item, string itemName, long? variety, string? varietyName,
            long godown, string godownName, long bags, long bal)>(
            "SELECT m.item_id, i.name, m.variety_id, v.name, m.godown_id, g.name, SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g) AS bal\n" +
            "FROM stock_movements m JOIN items i ON i.id = m.item_id JOIN godowns g ON g.id = m.godown_id LEFT JOIN varieties v ON v.id = m.variety_id\nWHERE m.branch_id = @b AND NOT (m.doc_type = 'SALES' AND m.doc_id = @editingId)\n  AND NOT EXISTS (SELECT 1 FROM bales bl WHERE bl.batch_id = m.batch_id)\n  AND EXISTS (SELECT 1 FROM stock_batches sb WHERE sb.id = m.batch_id AND sb.owner_kind = 'OWN')   -- party / agency stock is not ours to sell\nGROUP BY m.item_id, m.variety_id, m.godown_id HAVING bal > 0\nORDER BY i.name, v.name, g.name", new { b = s.BranchId, editingId });
        // Bag totals are clamped to zero. For example, a group with 500 kg left but bags summing
        // to -2 shows 0 bags and 500 kg.
        return rows.Select(r => new SaleableStock(r.item, r.itemName, r.variety, r.varietyName, r.godown, r.godownName,
            (int)Math.Max(0, r.bags), new Weight(r.bal).Kg)).ToList();
    }

    public virtual async Task<IReadOnlyList<SalesInvoice>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // The dates are compared as DbFormat.Date strings with BETWEEN, which includes both ends.
        // Rows come newest id first, and each one is then loaded through LoadAsync on the same
        // connection, costing one header query and one line query per invoice.
        var ids = await conn.QueryAsync<long>(
            "SELECT id FROM sales_invoices WHERE branch_id = @b AND invoice_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<SalesInvoice>();
        foreach (var id in ids) list.Add(await LoadAsync(conn, null, id));
        return list;
    }

    public virtual async Task<SalesInvoice?> GetAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // The branch is read first. A missing id gives a null branch, which never equals the
        // session's branch, so both a missing invoice and another branch's invoice return null.
        var branch = await conn.ExecuteScalarAsync<long?>("SELECT branch_id FROM sales_invoices WHERE id = @id", new { id });
        return branch == s.BranchId ? await LoadAsync(conn, null, id) : null;
    }

    /// <summary>One invoice plus its lines — with each line's lots, rate basis and bales.</summary>
    private static async Task<SalesInvoice> LoadAsync(SqliteConnection c, SqliteTransaction? tx, long id)
    {
        // The header joins the customer for name and address, and the weighment for its slip
        // number. When no row matches, this returns null even though the declared type is not
        // nullable, so callers must know the id exists.
        var h = await c.QuerySingleOrDefaultAsync<(long Id, string InvNo, string Date, string Status,
            long CustomerId, string CustomerName, string? CustomerAddress, string? Village, string? District,
            string? CustomerGstin, string? Pos, long Inter,
            long? WeighmentId, string? Slip, string? VehicleNumber, long TaxableP, long CgstP, long SgstP, long IgstP,
            long RoundOffP, long TotalP, string? Remarks, string? CancelReason, long RowVersion,
            string? EwayNo, string? EwayDate, string? Transporter, string? TransporterId, string? Lr, long? Km)>(
            "SELECT si.id, si.invoice_no, si.invoice_date, si.status, si.customer_id, p.name, p.address, p.village, p.district, si.customer_gstin, si.place_of_supply,\n       si.inter_state, si.weighment_id, w.slip_no, si.vehicle_number, si.taxable_p, si.cgst_p, si.sgst_p, si.igst_p, si.round_off_p, si.total_p,\n       si.remarks, si.cancel_reason, si.row_version, si.eway_bill_no, si.eway_bill_date, si.transporter_name, si.transporter_id, si.lr_no, si.distance_km\nFROM sales_invoices si JOIN parties p ON p.id = si.customer_id LEFT JOIN weighments w ON w.id = si.weighment_id WHERE si.id = @id",
            new { id }, tx);
        if (h == default)
            return null!;

        // Per line, lot numbers are joined with ", " from sales_line_lots. Bale numbers are joined
        // in bale-id order. The bale ids are joined with "," and split back into a list of longs,
        // which stays null when the line has no bales.
        var rows = await c.QueryAsync<(long l, long ItemId, string item, long? VarietyId, string? variety, long GodownId, string godown,
            string? Hsn, long Bags, long G, long Rate, long TaxableP, long bp, long CgstP, long SgstP, long IgstP,
            string? Batches, long BasisG, string? Bales, string? BaleIds)>(
            "SELECT l.line_no, l.item_id, i.name, l.variety_id, v.name, l.godown_id, g.name, l.hsn_code, l.bags, l.qty_g, l.rate_p, l.taxable_p, l.gst_rate_bp,\n       l.cgst_p, l.sgst_p, l.igst_p,\n       (SELECT group_concat(b.batch_no, ', ') FROM sales_line_lots sl JOIN stock_batches b ON b.id = sl.batch_id WHERE sl.line_id = l.id),\n       l.rate_basis_g,\n       (SELECT group_concat(bl.bale_no, ', ') FROM (SELECT bl.bale_no FROM sales_line_bales x JOIN bales bl ON bl.id = x.bale_id WHERE x.line_id = l.id ORDER BY bl.id) bl),\n       (SELECT group_concat(x.bale_id, ',') FROM sales_line_bales x WHERE x.line_id = l.id)\nFROM sales_invoice_lines l JOIN items i ON i.id = l.item_id JOIN godowns g ON g.id = l.godown_id LEFT JOIN varieties v ON v.id = l.variety_id\nWHERE l.invoice_id = @id ORDER BY l.line_no",
            new { id }, tx);
        string? blank(string? x) => string.IsNullOrWhiteSpace(x) ? null : x;
        // Only non-blank address, village and district are joined. For example, a blank address
        // with a village and a district gives "village, district". All three blank gives an empty
        // string, which becomes null below.
        var place = string.Join(", ", new[] { blank(h.CustomerAddress), blank(h.Village), blank(h.District) }.Where(x => x != null));
        // inter_state is stored as 1 or 0. E-way data comes back as null when the bill number,
        // transporter name, transporter id, LR number and distance are all null. The e-way date is
        // parsed with the invariant culture.
        return new SalesInvoice(h.Id, h.InvNo, h.Date, h.Status, h.CustomerId, h.CustomerName, place.Length == 0 ? null : place,
            h.CustomerGstin, h.Pos, h.Inter == 1, h.WeighmentId, h.Slip, h.VehicleNumber,
            h.TaxableP, h.CgstP, h.SgstP, h.IgstP, h.RoundOffP, h.TotalP, h.Remarks, h.CancelReason, h.RowVersion,
            rows.Select(l => new SalesLineRow((int)l.l, l.ItemId, l.item, l.VarietyId, l.variety, l.GodownId, l.godown, l.Hsn,
                (int)l.Bags, l.G, l.Rate, l.TaxableP, (int)l.bp, l.CgstP, l.SgstP, l.IgstP, l.Batches, l.BasisG, l.Bales,
                l.BaleIds?.Split(',').Select(long.Parse).ToList())).ToList(),
            h.EwayNo is null && h.Transporter is null && h.TransporterId is null && h.Lr is null && h.Km is null
                ? null : new EwayInfo(h.EwayNo, h.EwayDate is null ? null : DateOnly.Parse(h.EwayDate, CultureInfo.InvariantCulture),
                    h.Transporter, h.TransporterId, h.Lr, h.Km is null ? null : (int)h.Km.Value));
    }

    /// <summary>The GST a set of invoice lines would carry, without touching anything — so
    /// the UI can show the tax breakup before the bill is saved.</summary>
    public virtual async Task<(bool Inter, string? CustomerState, SalesCalcResult Tax)> QuoteAsync(
        SessionInfo s, long customerId, IReadOnlyList<SalesLineInput> lines)
    {
        await using var c = await _db.OpenAsync();
        // Runs without a transaction. A customer id with no row yields a default tuple with both
        // fields null.
        var comp = await c.QuerySingleAsync<(string? StateCode, string? Gstin)>(
            "SELECT state_code, gstin FROM companies WHERE id = @CompanyId", new { s.CompanyId });
        var cust = await c.QuerySingleOrDefaultAsync<(string? StateCode, string? Gstin)>(
            "SELECT state_code, gstin FROM parties WHERE id = @customerId", new { customerId });
        var sellerState = SalesCalc.StateOf(comp.StateCode, comp.Gstin);
        var buyerState  = SalesCalc.StateOf(cust.StateCode, cust.Gstin) ?? sellerState;
        // Inter-state only when both states are known and differ. An unknown buyer state falls
        // back to the seller's and so counts as local. An unknown seller state makes every quote
        // intra-state.
        var inter = sellerState is not null && buyerState is not null && sellerState != buyerState;

        var info = new List<(long qtyG, long ratePaise, int bp, long basisG)>();
        foreach (var l in lines)
        {
            // An item with no tax, or an id with no row, gives a null rate, which is treated as 0
            // basis points.
            var bp = await c.ExecuteScalarAsync<long?>(
                "SELECT t.gst_rate_bp FROM items i LEFT JOIN taxes t ON t.id = i.tax_id WHERE i.id = @ItemId",
                new { l.ItemId });
            // Kilograms become grams, rupees become paise, and the rate unit becomes grams. The
            // quote always uses the typed kilograms, whereas SaveAsync uses the bales' stock
            // weight for bale lines.
            info.Add((Weight.FromKg(l.Kg).Grams, Money.FromRupees(l.RatePerQtl).Paise, (int?)bp ?? 0, Weight.FromKg(l.RateBasisKg).Grams));
        }
        return (inter, buyerState, SalesCalc.Compute(info, inter));
    }

    public virtual async Task<SalesInvoice> SaveAsync(SessionInfo s, SalesInvoiceInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        _license.EnsureTransactionsAllowed();
        // These input checks run before any database work. The rate unit must be positive because
        // it is the weight the rate is charged per.
        if (r.Lines.Count == 0) throw new BusinessRuleException("Add at least one item to the invoice.");
        if (r.Lines.Any(l => l.Bags < 0)) throw new BusinessRuleException("Bags cannot be negative.");
        if (r.Lines.Any(l => l.RateBasisKg <= 0)) throw new BusinessRuleException("The rate unit is not valid.");

        var allBales = r.Lines.SelectMany(l => l.BaleIds ?? Array.Empty<long>()).ToList();
        // Duplicates are checked across all lines together, so the same bale on two lines is
        // rejected. A null BaleIds marks a FIFO line; an empty list is rejected as a bale line
        // with nothing picked.
        if (allBales.Distinct().Count() != allBales.Count) throw new BusinessRuleException("A bale is added twice.");
        if (r.Lines.Any(l => l.BaleIds is { Count: 0 })) throw new BusinessRuleException("A bale line has no bales.");

        // The e-way bill fields arrive free-typed — normalised here.
        var eway = r.Eway is null ? null : r.Eway with
        {
            BillNo = DocHelpers.Blank(r.Eway.BillNo),
            TransporterName = DocHelpers.Blank(r.Eway.TransporterName),
            TransporterId = DocHelpers.Blank(r.Eway.TransporterId)?.ToUpperInvariant(),
            LrNo = DocHelpers.Blank(r.Eway.LrNo),
        };
        // A null distance passes. Otherwise 0 to 4000 km inclusive is allowed. A present bill
        // number must be exactly 12 characters, each accepted by char.IsDigit.
        if (eway?.DistanceKm is < 0 or > 4000) throw new BusinessRuleException("Distance must be between 0 and 4000 km.");
        if (eway?.BillNo is { } bn && (bn.Length != 12 || !bn.All(char.IsDigit)))
            throw new BusinessRuleException("The e-way bill number has 12 digits.");

        // Every read and write below shares this connection and transaction. Any exception before
        // CommitAsync leaves the commit unreached.
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        await DocHelpers.CheckRefAsync(c, tx, "parties", r.CustomerId, s, "Customer");

        // While editing: the invoice must be ours, POSTED, and unchanged since it was opened.
        (string Status, long FyId, string InvNo, string Date, long Rv, long Br, long? Wid) cur = default;
        if (r.Id != 0)
        {
            // Optimistic concurrency: the caller sends back the RowVersion it loaded. Every
            // successful save or cancel increments row_version, so a stale copy fails here. A
            // different branch gets the same "not found" message as a missing row.
            cur = await c.QuerySingleOrDefaultAsync<(string Status, long FyId, string InvNo, string Date, long Rv, long Br, long? Wid)>(
                "SELECT status, fy_id, invoice_no, invoice_date, row_version, branch_id, weighment_id FROM sales_invoices WHERE id = @Id",
                new { r.Id }, tx);
            if (cur == default || cur.Br != s.BranchId) throw new BusinessRuleException("Invoice not found.");
            if (cur.Status != "POSTED") throw new BusinessRuleException("A cancelled invoice cannot be edited.");
            if (cur.Rv != r.RowVersion) throw new BusinessRuleException(
                "This invoice was changed by someone else. Please reload and try again.");
            // This comparison also rejects attaching a weighment to an invoice saved without one,
            // and removing one. For that reason, the header UPDATE below never touches
            // gate_entry_id or weighment_id.
            if (cur.Wid != r.WeighmentId) throw new BusinessRuleException(
                "The weighment of a saved invoice cannot be changed. Cancel it and make a new one.");
        }

        // Gate entry + vehicle come with the weighment.
        long? gateEntryId = null;
        // The typed vehicle is normalised, but when a weighment is given the gate entry's vehicle
        // replaces it, even if that value is null.
        var vehicle = DocHelpers.Blank(r.VehicleNumber) is { } v0 ? GateWeighmentService.NormaliseVehicle(v0) : null;
        if (r.WeighmentId is { } wid)
        {
            var w = await c.QuerySingleOrDefaultAsync<(string Status, long GateId, string Purpose, string? Vehicle, long Br)>(
                "SELECT w.status, g.id, g.purpose, g.vehicle_number, w.branch_id FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @wid",
                new { wid }, tx);
            if (w == default || w.Br != s.BranchId) throw new BusinessRuleException("Weighment not found.");
            if (w.Status != "COMPLETED") throw new BusinessRuleException("The dispatch weighment is not completed.");
            if (w.Purpose != "OUTWARD_SALES")
                throw new BusinessRuleException("Only 'Outward — sales / dispatch' weighments can be invoiced.");
            // id <> @Id lets an edit keep its own weighment; a new invoice passes 0. Only POSTED
            // invoices block reuse, so a cancelled one does not.
            var invoicedAs = await c.ExecuteScalarAsync<string?>(
                "SELECT invoice_no FROM sales_invoices WHERE weighment_id = @wid AND status = 'POSTED' AND id <> @Id",
                new { wid, r.Id }, tx);
            if (invoicedAs is not null) throw new BusinessRuleException(
                $"This weighment is already invoiced in {invoicedAs}.");
            gateEntryId = w.GateId;
            vehicle = w.Vehicle;
        }

        // Intra / inter-state from the seller's and the buyer's state; no buyer state counts as local.
        var comp = await c.QuerySingleAsync<(string? StateCode, string? Gstin)>(
            "SELECT state_code, gstin FROM companies WHERE id = @CompanyId", new { s.CompanyId }, tx);
        // QuerySingleAsync can expect a row here because CheckRefAsync has already validated the
        // customer. The state rule is the same as in QuoteAsync.
        var cust = await c.QuerySingleAsync<(string? StateCode, string? Gstin)>(
            "SELECT state_code, gstin FROM parties WHERE id = @CustomerId", new { r.CustomerId }, tx);
        var sellerState = SalesCalc.StateOf(comp.StateCode, comp.Gstin);
        var buyerState  = SalesCalc.StateOf(cust.StateCode, cust.Gstin) ?? sellerState;
        var inter = sellerState is not null && buyerState is not null && sellerState != buyerState;

        // Per-line resolution first, because the tax breakup is computed from the items' GST rates.
        var resolved = new List<(string? Hsn, int Bp, long G, long Rate, long BasisG, int Bags, List<(long Bale, long Batch, long G, long Value)> Picks)>();
        foreach (var l in r.Lines)
        {
            await DocHelpers.CheckRefAsync(c, tx, "items", l.ItemId, s, "Item");
            await DocHelpers.CheckRefAsync(c, tx, "varieties", l.VarietyId, s, "Variety");
            await DocHelpers.CheckRefAsync(c, tx, "godowns", l.GodownId, s, "Godown");
            // The item was checked just above, so a row exists. A missing tax gives a null rate,
            // which becomes 0 when the line is resolved.
            var hsn = await c.QuerySingleAsync<(string? Hsn, long? Bp)>(
                "SELECT i.hsn_code, t.gst_rate_bp FROM items i LEFT JOIN taxes t ON t.id = i.tax_id WHERE i.id = @ItemId",
                new { l.ItemId }, tx);
            var rate = Money.FromRupees(l.RatePerQtl).Paise;   // 'per quintal' on the bill
            var picks = new List<(long Bale, long Batch, long G, long Value)>();
            if (l.BaleIds is { Count: > 0 })
            {
                // Exact bales: each must be an own, posted bale of this line's item / variety in stock here.
                foreach (var baleId in l.BaleIds)
                {
                    // The bale is looked up within this branch and must be POSTED, so a bale from
                    // another branch reads as "not found".
                    var bale = await c.QuerySingleOrDefaultAsync<(long BatchId, string BaleNo, long ItemId, long? VarietyId, string Status, string Owner)>(
                        "SELECT bl.batch_id, bl.bale_no, bl.item_id, bl.variety_id, bl.status, sb.owner_kind FROM bales bl JOIN stock_batches sb ON sb.id = bl.batch_id WHERE bl.id = @baleId AND bl.branch_id = @br",
                        new { baleId, br = s.BranchId }, tx);
                    if (bale == default || bale.Status != "POSTED") throw new BusinessRuleException("Bale not found.");
                    if (bale.Owner != "OWN") throw new BusinessRuleException(
                        $"Bale {bale.BaleNo} belongs to a job work party or agency. Only own bales can be sold.");
                    if (bale.ItemId != l.ItemId || bale.VarietyId != l.VarietyId)
                        throw new BusinessRuleException($"Bale {bale.BaleNo} is not of this line's item / variety.");

                    // Qty is the net grams of the bale's batch in this line's godown. Value is the
                    // batch's net value across all godowns, with inflows adding value_p and
                    // outflows subtracting it. Both leave out this invoice's own movements so an
                    // edit can re-pick the bales it already sold. For example, a single inflow of
                    // 250 kg worth 10000 paise gives Qty 250000 and Value 10000.
                    var baleBal = await c.QuerySingleAsync<(long Qty, long Value)>(
                        "SELECT COALESCE(SUM(qty_in_g - qty_out_g), 0),\n       COALESCE((SELECT SUM(CASE WHEN qty_in_g > 0 THEN value_p ELSE -value_p END) FROM stock_movements\n                 WHERE batch_id = @BatchId AND NOT (doc_type = 'SALES' AND doc_id = @Id)), 0)\nFROM stock_movements WHERE batch_id = @BatchId AND godown_id = @GodownId AND NOT (doc_type = 'SALES' AND doc_id = @Id)",
                        new { BatchId = bale.BatchId, l.GodownId, Id = r.Id }, tx);
                    if (baleBal.Qty <= 0) throw new BusinessRuleException($"Bale {bale.BaleNo} is not in stock in this godown.");
                    // The bale's exact movement value.
                    picks.Add((baleId, bale.BatchId, baleBal.Qty, Math.Max(0, baleBal.Value)));
                }
            }

            long gInLine;
            // Bale lines take their weight and bag count from the picks, ignoring the typed
            // kilograms and bags. For example, bales of 180, 175 and 182 kg give 537 kg and 3
            // bags.
            if (picks.Count > 0) gInLine = picks.Sum(b => b.G);
            else gInLine = Weight.FromKg(l.Kg).Grams;
            // For example, a rate unit of 100 kg gives 100000 g, so the rate is charged per 100 kg
            // of the line weight.
            var basisG = Weight.FromKg(l.RateBasisKg).Grams;   // the gram value of the charged unit
            resolved.Add((hsn.Hsn, (int)hsn.Bp.GetValueOrDefault(), gInLine, rate, basisG, picks.Count > 0 ? picks.Count : l.Bags, picks));
        }

        // Lines are passed in input order. The write loop relies on calc.Lines[i], resolved[i] and
        // r.Lines[i] describing the same line.
        var calc = SalesCalc.Compute(resolved.Select(x => (qtyG: x.G, ratePaise: x.Rate, bp: x.Bp, x.BasisG)).ToList(), inter);
        // This one timestamp is shared by the header, the audit data, every movement and the
        // posting.
        var now = DbFormat.Utc(_clock.UtcNow);

        var header = new {
            r.CustomerId, gstin = DocHelpers.Blank(cust.Gstin), pos = buyerState, inter = inter ? 1 : 0,
            gateEntryId, r.WeighmentId, vehicle,
            calc.TaxableP, calc.CgstP, calc.SgstP, calc.IgstP, calc.RoundOffP, calc.TotalP,
            remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now,
            ewayNo = eway?.BillNo, ewayDate = eway?.BillDate is { } d ? DbFormat.Date(d) : null,
            transporter = eway?.TransporterName, transporterId = eway?.TransporterId, lrNo = eway?.LrNo, km = eway?.DistanceKm,
        };

        SalesInvoice? snapshot = null;
        long id, fy;
        string no, date;
        // A new invoice is always dated by the clock, not by the input. Its financial year comes
        // from that date, and the number is drawn from the branch's SALES series for that year.
        // EnsureSeriesAsync creates the series with the "SI/{fyLabel}/" prefix if needed.
        if (r.Id == 0)
        {
            var today = _clock.Today;
            (fy, var fyLabel) = await DocHelpers.FyForAsync(c, tx, s.CompanyId, today);
            await _numbering.EnsureSeriesAsync(uow, s.BranchId, fy, DocType, $"SI/{fyLabel}/", 5);
            no = await _numbering.NextAsync(uow, s.BranchId, fy, DocType);
            date = DbFormat.Date(today);
            id = await c.ExecuteScalarAsync<long>(
                "INSERT INTO sales_invoices (branch_id, fy_id, invoice_no, invoice_date, customer_id, customer_gstin, place_of_supply, inter_state,\n    gate_entry_id, weighment_id, vehicle_number, taxable_p, cgst_p, sgst_p, igst_p, round_off_p, total_p, remarks, created_by, created_at_utc)\nVALUES (@b, @fyId, @no, @date, @CustomerId, @gstin, @pos, @inter, @gateEntryId, @WeighmentId, @vehicle,\n    @TaxableP, @CgstP, @SgstP, @IgstP, @RoundOffP, @TotalP, @remarks, @user, @now) RETURNING id",
                new { b = s.BranchId, fyId = fy, no, date,
                    header.CustomerId, header.gstin, header.pos, header.inter, header.gateEntryId,
                    header.WeighmentId, header.vehicle, header.TaxableP, header.CgstP, header.SgstP, header.IgstP,
                    header.RoundOffP, header.TotalP, header.remarks, header.user, header.now }, tx);
            // The audit record stores the whole input together with the new number and total.
            await _audit.WriteAsync(uow, s.UserId, "sales_invoices", id, "INSERT", null, new { no, r, total = calc.TotalP }, null);
            // E-way bill and transport details.
            await c.ExecuteAsync(
                "UPDATE sales_invoices SET eway_bill_no = @ewayNo, eway_bill_date = @ewayDate, transporter_name = @transporter, transporter_id = @transporterId, lr_no = @lrNo, distance_km = @km WHERE id = @id",
                new { header.ewayNo, header.ewayDate, header.transporter, header.transporterId, header.lrNo, header.km, id }, tx);
        }
        else
        {
            // An edit keeps the stored financial year, number and date; only the content changes.
            id = r.Id;
            fy = cur.FyId;
            no = cur.InvNo;
            date = cur.Date;
            // The snapshot is read before the deletes so the audit row holds the invoice as it
            // was.
            snapshot = await LoadAsync(c, tx, id);
            // Stock back and the old lines out; the lines are written again below.
            await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'SALES' AND doc_id = @id", new { id }, tx);
            await c.ExecuteAsync("DELETE FROM sales_line_lots WHERE line_id IN (SELECT id FROM sales_invoice_lines WHERE invoice_id = @id)", new { id }, tx);
            await c.ExecuteAsync("DELETE FROM sales_line_bales WHERE line_id IN (SELECT id FROM sales_invoice_lines WHERE invoice_id = @id)", new { id }, tx);
            await c.ExecuteAsync("DELETE FROM sales_invoice_lines WHERE invoice_id = @id", new { id }, tx);
            await c.ExecuteAsync(
                "UPDATE sales_invoices SET customer_id = @CustomerId, customer_gstin = @gstin, place_of_supply = @pos, inter_state = @inter, vehicle_number = @vehicle,\n    taxable_p = @TaxableP, cgst_p = @CgstP, sgst_p = @SgstP, igst_p = @IgstP, round_off_p = @RoundOffP, total_p = @TotalP, remarks = @remarks,\n    eway_bill_no = @ewayNo, eway_bill_date = @ewayDate, transporter_name = @transporter, transporter_id = @transporterId, lr_no = @lrNo, distance_km = @km,\n    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                new { header.CustomerId, header.gstin, header.pos, header.inter, vehicle,
                    header.TaxableP, header.CgstP, header.SgstP, header.IgstP, header.RoundOffP, header.TotalP, header.remarks, header.ewayNo, header.ewayDate, header.transporter, header.transporterId, header.lrNo, header.km, header.user, header.now, id }, tx);
            await _audit.WriteAsync(uow, s.UserId, "sales_invoices", id, "UPDATE", snapshot, new { r, total = calc.TotalP }, null);
        }

        // ---- lines + stock (exact bales, else FIFO by lot)
        for (var i = 0; i < r.Lines.Count; i++)
        {
            var l = r.Lines[i];
            // Values come from the resolution pass, and the tax split comes from the matching calc
            // line.
            var (hsn, bp, g, rate, basisG, bags, picks) = resolved[i];
            var cl = calc.Lines[i];
            var lineId = await c.ExecuteScalarAsync<long>(
                "INSERT INTO sales_invoice_lines (invoice_id, line_no, item_id, variety_id, godown_id, hsn_code, bags, qty_g, rate_p, rate_basis_g, taxable_p, gst_rate_bp, cgst_p, sgst_p, igst_p)\nVALUES (@id, @lineNo, @ItemId, @VarietyId, @GodownId, @hsn, @bags, @qtyG, @rateP, @basisG, @TaxableP, @bp, @CgstP, @SgstP, @IgstP) RETURNING id",
                new { id, lineNo = i + 1, l.ItemId, l.VarietyId, l.GodownId, hsn, bags, qtyG = g, rateP = rate,
                    basisG, cl.TaxableP, bp, cl.CgstP, cl.SgstP, cl.IgstP }, tx);

            if (picks.Count > 0)
            {
                // Each picked bale writes one bale link, one lot link and one movement. The
                // movement takes out the bale's weight as a single bag, valued at the bale's
                // computed batch value.
                foreach (var pk in picks)
                {
                    await c.ExecuteAsync(
                        "INSERT INTO sales_line_bales (line_id, bale_id, qty_g) VALUES (@lineId, @BaleId, @G)",
                        new { lineId, BaleId = pk.Bale, G = pk.G }, tx);
                    await c.ExecuteAsync("INSERT INTO sales_line_lots (line_id, batch_id, qty_g) VALUES (@lineId, @BatchId, @G)",
                        new { lineId, BatchId = pk.Batch, G = pk.G }, tx);
                    await c.ExecuteAsync(
                        "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,\n    doc_type, doc_id, doc_no, created_by, created_at_utc)\nVALUES (@br, @fyId, @date, @GodownId, @ItemId, @VarietyId, @BatchId, @G, 1, @Value, @DocType, @id, @no, @user, @now)",
                        new { br = s.BranchId, fyId = fy, date, l.GodownId, l.ItemId, l.VarietyId,
                            BatchId = pk.Batch, G = pk.G, pk.Value, DocType, id, no, user = s.UserId, now }, tx);
                }
                // Runs after all of this line's bales are issued, over every batch they touched.
                await DocHelpers.EnsureLotsNotNegativeAsync(c, tx, picks.Select(b => b.Batch));
            }
            else
            {
                // FIFO issue writes the movements for the line's weight and bags and returns the
                // (batch, grams) pairs it drew. Each pair is recorded as a lot link. Here l.Bags
                // equals the resolved bag count because the line has no picks.
                var lots = await DocHelpers.IssueFifoAsync(c, tx, s.BranchId, fy, date, l.GodownId, l.ItemId, l.VarietyId, g, l.Bags,
                    DocType, id, no, s.UserId, now, $"Line {i + 1}: ");
                foreach (var (batch, lotG) in lots)
                    await c.ExecuteAsync("INSERT INTO sales_line_lots (line_id, batch_id, qty_g) VALUES (@lineId, @batchId, @g)",
                        new { lineId, batchId = batch, g = lotG }, tx);
            }
        }

        // Posting runs inside the transaction after every line and movement exists, so a failure
        // here also leaves CommitAsync unreached.
        await Posting.PostSalesAsync(c, tx, id, s.UserId, now);

        await uow.CommitAsync();
        // Read back on a fresh connection.
        await using var fresh = await _db.OpenAsync();
        return (await LoadAsync(fresh, null, id))!;
    }

    public virtual async Task CancelAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission);
        // The reason is required and is stored on the invoice and in the audit record.
        DocHelpers.RequireReason(reason);
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection;
        var tx = uow.Transaction;
        var cur = await c.QuerySingleOrDefaultAsync<(string? Status, long Br)>("SELECT status, branch_id FROM sales_invoices WHERE id = @id", new { id }, tx);
        if (cur == default || cur.Br != s.BranchId) throw new BusinessRuleException("Invoice not found.");
        // Only a POSTED invoice can be cancelled, so a second cancel is rejected.
        if (cur.Status != "POSTED") throw new BusinessRuleException("This invoice is already cancelled.");

        // Deleting the movements returns the stock. Lines and their lot and bale links stay so the
        // cancelled invoice still loads in full.
        await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'SALES' AND doc_id = @id", new { id }, tx);
        var now = DbFormat.Utc(_clock.UtcNow);
        // Setting the status to CANCELLED also frees the weighment, because both the pending list
        // and SaveAsync only consider POSTED invoices. The row_version increment makes any open
        // edit of this invoice fail its version check.
        await c.ExecuteAsync(
            "UPDATE sales_invoices SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now, id }, tx);
        // The posting call is the same as in SaveAsync. It runs after the status change, so it
        // sees the invoice as cancelled.
        await Posting.PostSalesAsync(c, tx, id, s.UserId, now);
        await _audit.WriteAsync(uow, s.UserId, "sales_invoices", id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }
}
