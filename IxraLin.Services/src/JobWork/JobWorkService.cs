/*
 * Manages job work for sysalor that a party owns. It finds completed job-work weighments that
 * still need a posted receipt or delivery, lists receipts and deliveries with their names joined
 * in, and reports each party's unbaled and baled balances from the stock ledger. Each public read
 * opens its own connection and disposes it when it returns. The private helpers take a caller's
 * connection and transaction so that checks and movement inserts commit or roll back together.
 * IssuePartyFifoAsync reads lot balances, checks that the full quantity is there, allocates it
 * oldest batch first, and writes one zero-value outward movement per allocation through OutAsync.
 */
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Infrastructure;
using Dapper;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.JobWork;

// J-work / B2B: inbound (party sysalor arrives, party-owned stock) and outbound (returned after
// ginning, unbaled or baled). Sysalor rows post into the universal stock ledger keyed by the
// party, so stock reports show whose sysalor it is; quantity issues pull lots FIFO at value 0.
public partial class JobWorkService
{
    /// <summary>
    /// These permission codes are public so that callers outside the service can test them. The
    /// view-side methods pass ViewPermission to DocHelpers.Require before querying.
    /// </summary>
    public const string ViewPermission = "JOBWORK.VIEW", CreatePermission = "JOBWORK.CREATE", CancelPermission = "JOBWORK.CANCEL";
    private const string ReceiptDoc = "JOBWORK_RECEIPT", DeliveryDoc = "JOBWORK_DELIVERY", BillDoc = "JOBWORK_BILL";

    /// <summary>
    /// Each column is aliased to a ReceiptRow property name so Dapper maps it by name. Callers
    /// append their own WHERE clause. Party, godown and item use inner joins, so a receipt missing
    /// any of them is not returned. Variety and weighment are optional and use left joins.
    /// </summary>
    private const string ReceiptSelect =
        "SELECT r.id AS Id, r.receipt_no AS ReceiptNo, r.receipt_date AS ReceiptDate, r.party_id AS PartyId, p.name AS PartyName, r.weighment_id AS WeighmentId,\n" +
        "       w.slip_no AS SlipNo, r.vehicle_number AS VehicleNumber, r.godown_id AS GodownId, g.name AS GodownName, r.item_id AS ItemId, i.name AS ItemName,\n" +
        "       r.variety_id AS VarietyId, v.name AS VarietyName, r.bags AS Bags, r.qty_g AS QtyG, r.moisture_bp AS MoistureBp, r.batch_id AS BatchId,\n" +
        "       r.status AS Status, r.remarks AS Remarks, r.cancel_reason AS CancelReason, r.row_version AS RowVersion\n" +
        "FROM jobwork_receipts r JOIN parties p ON p.id = r.party_id JOIN godowns g ON g.id = r.godown_id JOIN items i ON i.id = r.item_id\n" +
        "LEFT JOIN varieties v ON v.id = r.variety_id LEFT JOIN weighments w ON w.id = r.weighment_id";

    /// <summary>
    /// This factory is opened once per public call. The helpers below reuse whatever connection and
    /// transaction they are handed.
    /// </summary>
    private readonly SqliteConnectionFactory _db;
    private readonly NumberingService _numbering;
    private readonly AuditService _audit;
    private readonly BaleService _bales;
    private readonly ILicenseGuard _license;
    private readonly IClock _clock;

    public JobWorkService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit, BaleService bales, ILicenseGuard license, IClock clock)
    {
        _db = db;
        _numbering = numbering;
        _audit = audit;
        _bales = bales;
        _license = license;
        _clock = clock;
    }

    /// <summary>Completed weighments that produce a job work doc for direction <c>inward</c>
    /// — kind INWARD_JOBWORK / OUTWARD_JOBWORK with no posted document on the slip yet.</summary>
    public virtual async Task<IReadOnlyList<PendingJobWeighment>> PendingWeighmentsAsync(SessionInfo s, bool inward)
    {
        await using var conn = await _db.OpenAsync();
        // The table name is interpolated only from the bool, so it is always one of two fixed
        // names. Only POSTED documents block a slip. A slip whose document was cancelled shows up
        // as pending again. Zero-net weighments are excluded.
        var rows = await conn.QueryAsync<(long Id, string SlipNo, string Vehicle, string Date,
            long? PartyId, string? PartyName, long? ItemId, long? VarietyId, long? Bags, long Net)>(
            $"SELECT w.id, w.slip_no, g.vehicle_number, w.business_date, g.party_id, p.name, g.item_id, g.variety_id, g.bags, w.net_g\n" +
            $"FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id\n" +
            "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = @purpose AND g.status <> 'CANCELLED' AND w.net_g > 0\n" +
            $"  AND NOT EXISTS (SELECT 1 FROM {(inward ? "jobwork_receipts" : "jobwork_deliveries")} d WHERE d.weighment_id = w.id AND d.status = 'POSTED')\n" +
            "ORDER BY w.id",
            new { b = s.BranchId, purpose = inward ? "INWARD_JOBWORK" : "OUTWARD_JOBWORK" });
        // Net grams become kilograms through Weight. Bags stay nullable because the gate entry may
        // not record them.
        return rows.Select(r => new PendingJobWeighment(r.Id, r.SlipNo, r.Vehicle, r.Date, r.PartyId, r.PartyName,
            r.ItemId, r.VarietyId, (int?)r.Bags, new Weight(r.Net).Kg)).ToList();
    }

    private static async Task<string> PartyNameAsync(SqliteConnection c, SqliteTransaction? tx, SessionInfo s, long partyId)
    {
        // The reference check runs before the name lookup. If the lookup returns null, the result
        // is an empty string.
        await DocHelpers.CheckRefAsync(c, tx, "parties", partyId, s, "Party");
        return await c.ExecuteScalarAsync<string>("SELECT name FROM parties WHERE id = @partyId", new { partyId }, tx) ?? "";
    }

    public virtual async Task<IReadOnlyList<JobReceipt>> ListReceiptsAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // BETWEEN includes both end dates. Rows come newest first by id.
        var rows = await conn.QueryAsync<ReceiptRow>(ReceiptSelect + " WHERE r.branch_id = @b AND r.receipt_date BETWEEN @from AND @to ORDER BY r.id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        return rows.Select(r => r.ToReceipt()).ToList();
    }

    private static async Task<JobReceipt> LoadReceiptAsync(SqliteConnection c, SqliteTransaction? tx, long id)
        => (await c.QuerySingleAsync<ReceiptRow>(ReceiptSelect + " WHERE r.id = @id", new { id }, tx)).ToReceipt();

    /// <summary>Throws when the batch already has stock movements from a document other than
    /// <paramref name="docType"/> / <paramref name="docId"/>.</summary>
    private static async Task EnsureLotUnusedAsync(SqliteConnection c, SqliteTransaction tx, long batchId, string docType, long docId)
    {
        // This finds any movement on the batch that belongs to a different document. If receipt R
        // posted batch 7 and delivery D later drew from batch 7, checking R returns D's number. R
        // is then blocked until D is reversed.
        var other = await c.ExecuteScalarAsync<string>(
            "SELECT doc_no FROM stock_movements WHERE batch_id = @batchId AND NOT (doc_type = @docType AND doc_id = @docId) LIMIT 1",
            new { batchId, docType, docId }, tx);
        if (other is not null)
            throw new BusinessRuleException($"This sysalor has already been used in {other}. Reverse that entry first.");
    }

    /// <summary>Party stock report: per party/item/variety, unbaled (sysalor) and baled (cotton) balances.</summary>
    public virtual async Task<IReadOnlyList<PartyStockRow>> PartyStockAsync(SessionInfo s, long? partyId = null)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // Stock is grouped per party, item, variety, godown and baled flag. Baled means the batch
        // came from PRESSING. Pressing batches count only while their total balance is above zero.
        // HAVING bal > 0 drops groups that have netted to zero or below.
        var rows = await conn.QueryAsync<(long Pid, string Party, long ItemId, string Item, string Category, long? VarietyId, string? VarietyName,
            long GodownId, string Godown, long Baled, long Lots, long Bags, long Bal)>(
            "SELECT b.owner_party_id, p.name, m.item_id, i.name, i.category, m.variety_id, v.name, m.godown_id, g.name,\n" +
            "       CASE WHEN b.origin_doc_type = 'PRESSING' THEN 1 ELSE 0 END AS baled,\n" +
            "       COUNT(DISTINCT m.batch_id), SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g) AS bal\n" +
            "FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN parties p ON p.id = b.owner_party_id JOIN items i ON i.id = m.item_id\n" +
            "JOIN godowns g ON g.id = m.godown_id LEFT JOIN varieties v ON v.id = m.variety_id\n" +
            "WHERE m.branch_id = @b AND b.owner_kind = 'JOBWORK' AND (@partyId IS NULL OR b.owner_party_id = @partyId)\n" +
            "  AND (b.origin_doc_type <> 'PRESSING' OR m.batch_id IN (SELECT batch_id FROM stock_movements GROUP BY batch_id HAVING SUM(qty_in_g - qty_out_g) > 0))\n" +
            "GROUP BY b.owner_party_id, m.item_id, m.variety_id, m.godown_id, baled HAVING bal > 0\n" +
            "ORDER BY p.name, i.category, i.name, baled, g.name",
            new { b = s.BranchId, partyId });
        // The lot count is reported only for baled rows, where it is the number of distinct
        // pressing batches. Unbaled rows report 0. The bag total is clamped at 0, and the grams
        // balance is converted to kilograms.
        return rows.Select(r => new PartyStockRow(r.Pid, r.Party, r.ItemId, r.Item, r.Category, r.VarietyId, r.VarietyName,
            r.GodownId, r.Godown, r.Baled == 1, r.Baled == 1 ? (int)r.Lots : 0, (int)Math.Max(0, r.Bags), new Weight(r.Bal).Kg)).ToList();
    }

    /// <summary>A party's job-work bales in stock (baled outbound selection).</summary>
    public virtual async Task<IReadOnlyList<BaleInfo>> PartyBalesAsync(SessionInfo s, long partyId)
        => (await _bales.StockAsync(s)).Where(b => b.OwnerKind == "JOBWORK" && b.OwnerPartyId == partyId).ToList();

    public virtual async Task<IReadOnlyList<JobDelivery>> ListDeliveriesAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // Only ids are read here. Each delivery is then loaded in full, header and lines, by its
        // own two queries on the same connection.
        var ids = await conn.QueryAsync<long>(
            "SELECT id FROM jobwork_deliveries WHERE branch_id = @b AND delivery_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<JobDelivery>();
        // No transaction is passed for these plain reads.
        foreach (var i in ids) list.Add(await LoadDeliveryAsync(conn, null, i));
        return list;
    }

    private static async Task<JobDelivery> LoadDeliveryAsync(SqliteConnection c, SqliteTransaction? tx, long id)
    {
        // The weighment is optional, so the slip number can be null. QuerySingleAsync throws if
        // the id does not exist.
        var h = await c.QuerySingleAsync<(long Id, string DocNo, string Date, long PartyId, string Party, string? Slip, string Vehicle, long Qty, long Bales, string Status, string? Remarks, string? Cancel)>(
            "SELECT d.id, d.delivery_no, d.delivery_date, d.party_id, p.name, w.slip_no, d.vehicle_number, d.qty_g, d.bale_count, d.status, d.remarks, d.cancel_reason\n" +
            "FROM jobwork_deliveries d JOIN parties p ON p.id = d.party_id LEFT JOIN weighments w ON w.id = d.weighment_id WHERE d.id = @id", new { id }, tx);
        // Lines come back in line_no order. BaleNo is null for unbaled quantity lines, because the
        // bale join is a left join.
        var lines = await c.QueryAsync<(long LineNo, string Item, string? Variety, string Godown, string? BaleNo, long Bags, long Qty)>(
            "SELECT l.line_no, i.name, v.name, g.name, bl.bale_no, l.bags, l.qty_g\n" +
            "FROM jobwork_delivery_lines l JOIN items i ON i.id = l.item_id JOIN godowns g ON g.id = l.godown_id\n" +
            "LEFT JOIN varieties v ON v.id = l.variety_id LEFT JOIN bales bl ON bl.id = l.bale_id\n" +
            "WHERE l.delivery_id = @id ORDER BY l.line_no", new { id }, tx);
        // Header and line quantities are stored in grams and converted to kilograms here.
        return new JobDelivery(h.Id, h.DocNo, h.Date, h.PartyId, h.Party, h.Slip, h.Vehicle, new Weight(h.Qty).Kg, (int)h.Bales, h.Status, h.Remarks, h.Cancel,
            lines.Select(l => new JobDeliveryLine((int)l.LineNo, l.Item, l.Variety, l.Godown, l.BaleNo, (int)l.Bags, new Weight(l.Qty).Kg)).ToList());
    }

    // ---- helpers ----

    /// <summary>Writes one outward stock movement at value 0.</summary>
    private static Task OutAsync(SqliteConnection c, SqliteTransaction tx, long branchId, long fyId, string date, long godownId, long itemId,
        long? varietyId, long batchId, long g, int bags, string docType, long docId, string docNo, long? userId, string now)
        => c.ExecuteAsync(
            "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,\n" +
            "    doc_type, doc_id, doc_no, created_by, created_at_utc)\n" +
            "VALUES (@branchId, @fyId, @date, @godownId, @itemId, @varietyId, @batchId, @g, @bags, 0, @docType, @docId, @docNo, @userId, @now)",
            new { branchId, fyId, date, godownId, itemId, varietyId, batchId, g, bags, docType, docId, docNo, userId, now }, tx);

    /// <summary>Issues <paramref name="qtyG"/> of <paramref name="itemId"/> FIFO from <paramref name="partyId"/>'s
    /// own job-work sysalor (unbaled lots only: pressing-origin batches are excluded), confined to
    /// <paramref name="godownId"/> when supplied, writes the
    /// outward movements, and returns the batch ids taken in order. Bags split proportionally.</summary>
    private static async Task<IReadOnlyList<long>> IssuePartyFifoAsync(SqliteConnection c, SqliteTransaction tx,
        long branchId, long fyId, string date, long? godownId, long itemId, long? varietyId, long partyId,
        long qtyG, int bags, string docType, long docId, string docNo, long? userId, string now,
        Func<long, long, long, Task>? onTake = null, bool anyVariety = false)
    {
        // Balances are computed per batch, godown and variety from the ledger. Only positive lots
        // are kept, ordered by ascending batch id, which is the FIFO order. "IS @varietyId" makes
        // a null variety match rows with no variety. anyVariety=1 turns the variety filter off,
        // and a null godownId lets any godown supply stock.
        var lots = (await c.QueryAsync<(long Batch, long Godown, long? VarietyId, long Bal)>(
            "SELECT m.batch_id, m.godown_id, m.variety_id, SUM(m.qty_in_g - m.qty_out_g) AS bal\n" +
            "FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id\n" +
            "WHERE m.branch_id = @branchId AND m.item_id = @itemId AND (@godownId IS NULL OR m.godown_id = @godownId)\n" +
            "  AND (@anyVariety = 1 OR m.variety_id IS @varietyId)\n" +
            "  AND b.owner_kind = 'JOBWORK' AND b.owner_party_id = @partyId AND b.origin_doc_type <> 'PRESSING'\n" +
            "GROUP BY m.batch_id, m.godown_id, m.variety_id HAVING bal > 0 ORDER BY m.batch_id, m.godown_id",
            new { branchId, itemId, godownId, varietyId, partyId, anyVariety = anyVariety ? 1 : 0 }, tx)).ToList();
        // The shortfall check runs before anything is written. A request larger than the stock
        // throws and inserts no movements.
        var available = lots.Sum(l => l.Bal);
        if (available < qtyG)
        {
            // The item name is looked up only to build the error message.
            var item = await c.ExecuteScalarAsync<string>("SELECT name FROM items WHERE id = @itemId", new { itemId }, tx);
            // The message says "in this godown" when the search was confined to one godown, and
            // "in stock" otherwise.
            throw new BusinessRuleException($"The party has only {new Weight(available)} of {item} {(godownId is null ? "in stock" : "in this godown")}; {new Weight(qtyG)} entered.");
        }
        var takes = new List<(long Batch, long GodownId, long? VarietyId, long G)>();
        var remainder = qtyG;
        // Lots are consumed in order until the request is met. With lots of 300 and 500 and a
        // request of 600, the takes are 300 and then 200, and the loop breaks with 0 remaining.
        foreach (var lot in lots)
        {
            if (remainder == 0) break;
            var take = Math.Min(remainder, lot.Bal);
            takes.Add((lot.Batch, lot.Godown, lot.VarietyId, take));
            remainder -= take;
        }
        // The caller's bag count is divided across the takes using their taken weights, so bags
        // follow weight.
        var bagShares = DocHelpers.SplitByWeight(bags, takes.Select(e => e.G).ToList());
        for (var i = 0; i < takes.Count; i++)
        {
            // Each take becomes its own outward movement at value 0, carrying that lot's godown
            // and variety.
            await OutAsync(c, tx, branchId, fyId, date, takes[i].GodownId, itemId, takes[i].VarietyId, takes[i].Batch, takes[i].G,
                (int)bagShares[i], docType, docId, docNo, userId, now);
            // The optional callback receives batch, godown and grams after each movement is
            // written. This lets the caller record detail for each lot in the same transaction.
            if (onTake is not null) await onTake(takes[i].Batch, takes[i].GodownId, takes[i].G);
        }
        // Batch ids are returned in take order. A batch held in two godowns can appear twice,
        // because lots are grouped by batch and godown.
        return takes.Select(f => f.Batch).ToList();
    }
}
