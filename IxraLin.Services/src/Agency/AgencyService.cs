/*
 * Reads and writes agency-owned stock in SQLite through Dapper. It lists completed weighments not
 * yet tied to a posted arrival or dispatch, lists arrivals and dispatches for a date range, rolls
 * up agency stock, and issues stock out batch by batch. Public methods check a permission and open
 * their own connection, while the private static helpers take the caller's open connection and
 * transaction so their reads and inserts land in one unit of work. Stock is never stored as a
 * balance: it is always the sum of in minus out grams and bags over stock_movements rows, and
 * issuing stock means inserting out rows. Quantities are kept as whole grams and turned into
 * kilograms through Weight.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.JobWork;

namespace IxraLin.Services.Agency;

/// <summary>Arrivals of sysalor for baling + dispatch of baled/loose lint, with agency-owned stock.</summary>
public partial class AgencyService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
    BaleService bales, GinningSettingsService settings, ILicenseGuard license, IClock clock)
{
    /// <summary>
    /// Permission codes passed to DocHelpers.Require; every read method below checks ViewPermission
    /// before opening a connection.
    /// </summary>
    public const string ViewPermission = "AGENCY.VIEW";
    public const string CreatePermission = "AGENCY.CREATE";
    public const string CancelPermission = "AGENCY.CANCEL";
    private const string ArrivalDoc = "AGENCY_ARRIVAL";
    private const string DispatchDoc = "AGENCY_DISPATCH";
    private const string BillDoc = "AGENCY_BILL";

    /// <summary>
    /// Shared arrival query whose column aliases match ArrivalRow's property names for Dapper
    /// mapping; callers append their own WHERE and ORDER BY. Variety and weighment are LEFT JOINed,
    /// so an arrival without them still returns, with null VarietyName or SlipNo.
    /// </summary>
    private const string ArrivalSelect =
        "SELECT r.id AS Id, r.arrival_no AS ArrivalNo, r.arrival_date AS ArrivalDate, r.agency_id AS AgencyId, a.name AS AgencyName, r.weighment_id AS WeighmentId,\n" +
        "       w.slip_no AS SlipNo, r.vehicle_number AS VehicleNumber, r.farmer_name AS FarmerName, r.village AS Village, r.agency_ref AS AgencyRef,\n" +
        "       r.godown_id AS GodownId, g.name AS GodownName, r.item_id AS ItemId, i.name AS ItemName, r.variety_id AS VarietyId, v.name AS VarietyName,\n" +
        "       r.bags AS Bags, r.qty_g AS QtyG, r.moisture_bp AS MoistureBp, r.rate_p AS RateP, r.amount_p AS AmountP, r.batch_id AS BatchId,\n" +
        "       r.status AS Status, r.remarks AS Remarks, r.cancel_reason AS CancelReason, r.row_version AS RowVersion\n" +
        "FROM agency_arrivals r JOIN agencies a ON a.id = r.agency_id JOIN godowns g ON g.id = r.godown_id JOIN items i ON i.id = r.item_id\n" +
        "LEFT JOIN varieties v ON v.id = r.variety_id LEFT JOIN weighments w ON w.id = r.weighment_id";

    /// <summary>
    /// SQL fragment that only works inside a query aliasing a ginning batch as gb; it sums the
    /// grams of that batch's outputs whose item category is LINT, and COALESCE yields 0 when there
    /// are none.
    /// </summary>
    private const string LintOfBatch =
        "COALESCE((SELECT SUM(o.qty_g) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'LINT'), 0)";

    #region Weighment pull

    /// <summary>
    /// The inward flag picks both the gate purpose (INWARD_CCI or OUTWARD_CCI) and the table
    /// searched for an existing document (agency_arrivals or agency_dispatches). Only a POSTED
    /// document hides a weighment, so one whose document has another status is listed again;
    /// weighments with zero net weight never appear.
    /// </summary>
    public virtual async Task<IReadOnlyList<PendingAgencyWeighment>> PendingWeighmentsAsync(SessionInfo s, bool inward)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<(long Wid, string Slip, string Vehicle, string Date, long? AgencyId, string? Agency, long? ItemId, long? VarietyId, long? Bags, long Net, string? Ref)>(
            "SELECT w.id, w.slip_no, g.vehicle_number, w.business_date, g.agency_id, a.name, g.item_id, g.variety_id, g.bags, w.net_g, g.reference_no\n" +
            "FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN agencies a ON a.id = g.agency_id\n" +
            "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = @purpose AND g.status <> 'CANCELLED' AND w.net_g > 0\n" +
            "  AND NOT EXISTS (SELECT 1 FROM " + (inward ? "agency_arrivals" : "agency_dispatches") + " d WHERE d.weighment_id = w.id AND d.status = 'POSTED')\n" +
            "ORDER BY w.id", new { b = s.BranchId, purpose = inward ? "INWARD_CCI" : "OUTWARD_CCI" });
        // Nullable bag count narrows from long to int, and net grams become kilograms.
        return rows.Select(r => new PendingAgencyWeighment(r.Wid, r.Slip, r.Vehicle, r.Date, r.AgencyId, r.Agency, r.ItemId, r.VarietyId, (int?)r.Bags, new Weight(r.Net).Kg, r.Ref)).ToList();
    }

    /// <summary>
    /// The reference check runs before the name lookup; a null name comes back as an empty string.
    /// </summary>
    private static async Task<string> AgencyNameAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, SessionInfo s, long agencyId)
    {
        await DocHelpers.CheckRefAsync(c, tx, "agencies", agencyId, s, "Agency");
        return await c.ExecuteScalarAsync<string>("SELECT name FROM agencies WHERE id = @agencyId", new { agencyId }, tx) ?? "";
    }
    #endregion

    #region Arrival

    public virtual async Task<IReadOnlyList<AgencyArrival>> ListArrivalsAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // BETWEEN includes both the from and the to date; newest arrivals come first.
        var rows = await conn.QueryAsync<ArrivalRow>(ArrivalSelect + " WHERE r.branch_id = @b AND r.arrival_date BETWEEN @from AND @to ORDER BY r.id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        return rows.Select(r => r.ToArrival()).ToList();
    }

    private static async Task<AgencyArrival> LoadArrivalAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, long id)
    {
        // QuerySingleAsync throws unless exactly one arrival has this id.
        return (await c.QuerySingleAsync<ArrivalRow>(ArrivalSelect + " WHERE r.id = @id", new { id }, tx)).ToArrival();
    }

    /// <summary>
    /// Blocks reversing a document once its batch has moved under any other document. Movements
    /// written by the same docType and docId are ignored, so the document's own rows never trigger
    /// the error; LIMIT 1 means only the first other doc_no found is named.
    /// </summary>
    private static async Task EnsureLotUnusedAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, long batchId, string docType, long docId)
    {
        var other = await c.ExecuteScalarAsync<string?>(
            "SELECT doc_no FROM stock_movements WHERE batch_id = @batchId AND NOT (doc_type = @docType AND doc_id = @docId) LIMIT 1",
            new { batchId, docType, docId }, tx);
        if (other is not null) throw new BusinessRuleException($"This sysalor has already been used in {other}. Reverse that entry first.");
    }
    #endregion

    #region Stock

    /// <summary>Agency-owned stock, rolled up by agency → item → variety → godown → baled-or-loose.</summary>
    public virtual async Task<IReadOnlyList<AgencyStockRow>> StockAsync(SessionInfo s, long? agencyId = null)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // Pressed (bale) batches are shown as baled. They are kept only in a godown where the batch's
        // net movement balance is positive, so a moved bale counts in its new godown alone. HAVING
        // bal > 0 drops groups with zero or negative balance.
        var rows = await conn.QueryAsync<(long AgencyId, string Agency, long ItemId, string Item, string Category, long? Variety, string? VarietyName, long GodownId, string Godown, long Baled, long Batches, long Bags, long Qty)>(
            "SELECT b.agency_id, a.name, m.item_id, i.name, i.category, m.variety_id, v.name, m.godown_id, g.name,\n" +
            "       CASE WHEN b.origin_doc_type = 'PRESSING' THEN 1 ELSE 0 END AS baled,\n" +
            "       COUNT(DISTINCT m.batch_id), SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g) AS bal\n" +
            "FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN agencies a ON a.id = b.agency_id JOIN items i ON i.id = m.item_id\n" +
            "JOIN godowns g ON g.id = m.godown_id LEFT JOIN varieties v ON v.id = m.variety_id\n" +
            "WHERE m.branch_id = @b AND b.owner_kind = 'AGENCY' AND (@agencyId IS NULL OR b.agency_id = @agencyId)\n" +
            "  AND (b.origin_doc_type <> 'PRESSING' OR (m.batch_id, m.godown_id) IN (SELECT batch_id, godown_id FROM stock_movements GROUP BY batch_id, godown_id HAVING SUM(qty_in_g - qty_out_g) > 0))\n" +
            "GROUP BY b.agency_id, m.item_id, m.variety_id, m.godown_id, baled HAVING bal > 0\n" +
            "ORDER BY a.name, i.category, i.name, baled, g.name",
            new { b = s.BranchId, agencyId });
        // Baled rows report Bales as the count of distinct batches in the group, loose rows report
        // 0; a negative bag sum is clamped to 0 so bag balances that ran below zero do not show as
        // negative.
        return rows.Select(r => new AgencyStockRow(r.AgencyId, r.Agency, r.ItemId, r.Item, r.Category, r.Variety, r.VarietyName, r.GodownId, r.Godown,
            r.Baled == 1, r.Baled == 1 ? (int)r.Batches : 0, (int)Math.Max(0, r.Bags), new Weight(r.Qty).Kg)).ToList();
    }

    /// <summary>Individual bales still held for an agency — for a baled dispatch line.</summary>
    public virtual async Task<IReadOnlyList<BaleInfo>> BalesAsync(SessionInfo s, long agencyId) =>
        (await bales.StockAsync(s)).Where(b => b.OwnerKind == "AGENCY" && b.AgencyId == agencyId).ToList();
    #endregion
    #region Dispatch

    public virtual async Task<IReadOnlyList<AgencyDispatch>> ListDispatchesAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var rows = await conn.QueryAsync<long>("SELECT id FROM agency_dispatches WHERE branch_id = @b AND dispatch_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<AgencyDispatch>();
        // Each dispatch is loaded with two queries (header, then lines) outside any transaction,
        // so a range of N dispatches costs 2N round trips after the id query.
        foreach (var id in rows) list.Add(await LoadDispatchAsync(conn, null, id));
        return list;
    }

    private static async Task<AgencyDispatch> LoadDispatchAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, long id)
    {
        // The weighment is LEFT JOINed, so a dispatch without one has a null slip number.
        var h = await c.QuerySingleAsync<(long Id, string DispatchNo, string Date, long AgencyId, string Agency, string? Slip, string? Vehicle, string? Do, string? Buyer, long Qty, long Bales, string Status, string? Remarks, string? Cancel)>(
            "SELECT d.id, d.dispatch_no, d.dispatch_date, d.agency_id, a.name, w.slip_no, d.vehicle_number, d.do_no, d.buyer_name, d.qty_g, d.bale_count, d.status,\n" +
            "       d.remarks, d.cancel_reason\nFROM agency_dispatches d JOIN agencies a ON a.id = d.agency_id LEFT JOIN weighments w ON w.id = d.weighment_id WHERE d.id = @id", new { id }, tx);
        // Bale number is filled only for lines with a bale_id; loose lines get null.
        var rows = await c.QueryAsync<(long L, string Item, string? Variety, string Godown, string? Bale, long Bags, long Qty)>(
            "SELECT l.line_no, i.name, v.name, g.name, bl.bale_no, l.bags, l.qty_g\n" +
            "FROM agency_dispatch_lines l JOIN items i ON i.id = l.item_id JOIN godowns g ON g.id = l.godown_id\n" +
            "LEFT JOIN varieties v ON v.id = l.variety_id LEFT JOIN bales bl ON bl.id = l.bale_id\n" +
            "WHERE l.dispatch_id = @id ORDER BY l.line_no", new { id }, tx);
        // Header and line grams become kilograms; line numbers, bags and the bale count narrow to
        // int.
        return new AgencyDispatch(h.Id, h.DispatchNo, h.Date, h.AgencyId, h.Agency, h.Slip, h.Vehicle, h.Do, h.Buyer, new Weight(h.Qty).Kg, (int)h.Bales, h.Status, h.Remarks, h.Cancel,
            rows.Select(l => new JobDeliveryLine((int)l.L, l.Item, l.Variety, l.Godown, l.Bale, (int)l.Bags, new Weight(l.Qty).Kg)).ToList());
    }
    #endregion
    /// <summary>
    /// Inserts a single outgoing movement with value_p fixed at 0; the caller's docType, docId and
    /// docNo tag the row so later balance and usage checks can trace it.
    /// </summary>
    private static async Task OutAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, long branchId, long fyId, string date, long godownId, long itemId, long? varietyId, long batchId, long g, int bags, string docType, long docId, string docNo, long? userId, string now) =>
        await c.ExecuteAsync(
            "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,\n    doc_type, doc_id, doc_no, created_by, created_at_utc)\nVALUES (@branchId, @fyId, @date, @godownId, @itemId, @varietyId, @batchId, @g, @bags, 0, @docType, @docId, @docNo, @userId, @now)",
            new { branchId, fyId, date, godownId, itemId, varietyId, batchId, g, bags, docType, docId, docNo,
                userId, now }, tx);

    /// <summary>FIFO out of agency-owned batches of <paramref name="agencyId"/> (bale batches excluded);
    /// fails unless at least qty is held. Returns the batches taken.</summary>
    private static async Task<IReadOnlyList<long>> IssueAgencyFifoAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx, long branchId, long fyId, string date, long? godownId, long itemId, long? varietyId, long agencyId, long qtyG, int bags, string docType, long docId, string docNo, long? userId, string now, Func<long, long, long, Task>? onTake = null, bool anyVariety = false)
    {
        // Lots are per batch, godown and variety with a positive balance, ordered by batch id so
        // lower ids are drawn first. A null godownId matches every godown; SQL IS makes a null
        // varietyId match only null varieties, and anyVariety set to 1 skips the variety test.
        // Pressed batches are left out.
        var lots = (await c.QueryAsync<(long BatchId, long GodownId, long? VarietyId, long Bal)>(
            "SELECT m.batch_id, m.godown_id, m.variety_id, SUM(m.qty_in_g - m.qty_out_g) AS bal\n" +
            "FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id\n" +
            "WHERE m.branch_id = @branchId AND m.item_id = @itemId AND (@godownId IS NULL OR m.godown_id = @godownId)\n" +
            "  AND (@anyVariety = 1 OR m.variety_id IS @varietyId)\n" +
            "  AND b.owner_kind = 'AGENCY' AND b.agency_id = @agencyId AND b.origin_doc_type <> 'PRESSING'\n" +
            "GROUP BY m.batch_id, m.godown_id, m.variety_id HAVING bal > 0 ORDER BY m.batch_id, m.godown_id",
            new { branchId, itemId, godownId, varietyId, agencyId, anyVariety = anyVariety ? 1 : 0 }, tx)).ToList();
        var available = lots.Sum(l => l.Bal);
        // The shortage check runs before any insert, so a failure leaves no partial movements
        // behind. For example, asking for 2,000 kg when 1,500 kg is held throws naming both
        // figures.
        if (available < qtyG)
        {
            var name = await c.ExecuteScalarAsync<string>("SELECT name FROM items WHERE id = @itemId", new { itemId }, tx);
            throw new BusinessRuleException($"The agency has only {new Weight(available)} of {name} {(godownId is null ? "in stock" : "in this godown")}; {new Weight(qtyG)} entered.");
        }
        var takes = new List<(long BatchId, long GodownId, long? VarietyId, long G)>();
        var remaining = qtyG;
        // Greedy fill in lot order. Example: 1,500 g wanted from lots of 1,000 g and 800 g takes
        // 1,000 g, then 500 g; remaining reaches 0 and the loop stops before any further lot.
        foreach (var lot in lots)
        {
            if (remaining == 0) break;
            var take = Math.Min(remaining, lot.Bal);
            takes.Add((lot.BatchId, lot.GodownId, lot.VarietyId, take));
            remaining -= take;
        }
        // Bags are divided among the takes by DocHelpers.SplitByWeight, using each take's grams as
        // the weights; the shares are read by the same index as takes.
        var bagShares = DocHelpers.SplitByWeight(bags, takes.Select(t => t.G).ToList());
        for (var i = 0; i < takes.Count; i++)
        {
            await OutAsync(c, tx, branchId, fyId, date, takes[i].GodownId, itemId, takes[i].VarietyId, takes[i].BatchId, takes[i].G, (int)bagShares[i], docType, docId, docNo, userId, now);
            // The optional callback gets batch id, godown id and grams after each out row is
            // written, letting the caller record its own per-batch lines within the same
            // transaction.
            if (onTake is not null)
                await onTake(takes[i].BatchId, takes[i].GodownId, takes[i].G);
        }
        // Batch ids come back in take order; one batch can appear more than once when its stock
        // sat in two godowns or varieties.
        return takes.Select(t => t.BatchId).ToList();
    }
}
