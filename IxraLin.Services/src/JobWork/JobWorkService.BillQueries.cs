/*
 * Serves the read side of job-work billing. It finds a client's posted ginning batches and bale
 * pressings that no bill has claimed yet, along with the cotton seed the mill holds for that
 * client. It also previews bill totals and loads saved bills. Each public method checks the view
 * permission first, opens its own connection and limits its queries to the session's branch. A
 * preview computes its figures through Calc, while a loaded bill is rebuilt from the stored
 * columns into the same JobBillCalcResult shape. The static helpers take an optional transaction,
 * and every call shown here passes null.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Sales;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.JobWork;

/// <summary>Job work.</summary>
public partial class JobWorkService
{
    // ── Unbilled ginning / pressing for a job-work client ──
    public virtual async Task<UnbilledWork> UnbilledAsync(SessionInfo s, long partyId)
    {
        // The permission check runs before any connection is opened, so a refused session never
        // touches the database.
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();

        // A batch counts as unbilled only while no jobwork_bill_work row points at it, so linking
        // it to a bill removes it from this list. Batches that are not POSTED, belong to another
        // owner or sit in another branch never appear.
        var gin = await conn.QueryAsync<(long Id, string No, string Date, long InputG)>(
            @"SELECT gb.id, gb.batch_no, gb.batch_date, gb.input_g FROM ginning_batches gb
WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.owner_kind = 'JOBWORK' AND gb.owner_party_id = @partyId
  AND NOT EXISTS (SELECT 1 FROM jobwork_bill_work w WHERE w.ginning_batch_id = gb.id) ORDER BY gb.id",
            new { b = s.BranchId, partyId });
        // Pressings follow the same rule as ginning batches, matched through the pressing_id
        // column of the same link table.
        var press = await conn.QueryAsync<(long Id, string No, string Date, long BaleCount)>(
            @"SELECT p.id, p.press_no, p.press_date, p.bale_count FROM bale_pressings p
WHERE p.branch_id = @b AND p.status = 'POSTED' AND p.owner_kind = 'JOBWORK' AND p.owner_party_id = @partyId
  AND NOT EXISTS (SELECT 1 FROM jobwork_bill_work w WHERE w.pressing_id = p.id) ORDER BY p.id",
            new { b = s.BranchId, partyId });
        // Seed stock is the net of all movements (in minus out) for this party's owner-tagged seed
        // batches, and it comes back as 0 when there are none.
        var seedStock = await SeedStockAsync(conn, null, s.BranchId, partyId);
        // Stored quantities are in grams and are shown in kilograms through Weight; the bale count
        // is narrowed to int.
        return new UnbilledWork(
            gin.Select(g => new UnbilledGinning(g.Id, g.No, g.Date, new Weight(g.InputG).Kg)).ToList(),
            press.Select(p => new UnbilledPressing(p.Id, p.No, p.Date, (int)p.BaleCount)).ToList(),
            new Weight(seedStock).Kg);
    }

    /// <summary>The cotton seed this client's batches yielded and the mill still holds: owner-tagged and sitting
    /// in branch stock, that makes it the client's stock.</summary>
    private static Task<long> SeedStockAsync(SqliteConnection c, SqliteTransaction? tx, long branchId, long partyId)
        => c.ExecuteScalarAsync<long>(
            @"SELECT COALESCE(SUM(m.qty_in_g - m.qty_out_g), 0) FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN items i ON i.id = m.item_id
WHERE m.branch_id = @branchId AND i.category = 'COTTON_SEED' AND b.owner_kind = 'JOBWORK' AND b.owner_party_id = @partyId",
            new { branchId, partyId }, tx);

    /// <summary>
    /// Decides whether the bill is inter-state by comparing the company's state with the party's
    /// state, each worked out by SalesCalc.StateOf from a state code and GSTIN.
    /// </summary>
    private static async Task<bool> InterStateAsync(SqliteConnection c, SqliteTransaction? tx, long companyId, long partyId)
    {
        // QuerySingleAsync throws if the company row is missing.
        var seller = await c.QuerySingleAsync<(string? StateCode, string? Gstin)>("SELECT state_code, gstin FROM companies WHERE id = @companyId", new { companyId }, tx);
        // A missing party row gives a default tuple with both fields null instead of throwing.
        var buyer = await c.QuerySingleOrDefaultAsync<(string? StateCode, string? Gstin)>("SELECT state_code, gstin FROM parties WHERE id = @partyId", new { partyId }, tx);
        var s = SalesCalc.StateOf(seller.StateCode, seller.Gstin);
        // An unknown buyer state falls back to the seller's state, so the bill is treated as
        // intra-state. For example, a seller in 24 with an unknown buyer gives 24 == 24 and
        // returns false.
        var b = SalesCalc.StateOf(buyer.StateCode, buyer.Gstin) ?? s;
        // The result is true only when both states are known and differ; an unknown seller state
        // always gives false.
        return s is not null && b is not null && s != b;
    }

    // ----- the bill -----
    private static void CheckBill(JobBillInput r)
    {
        // Zero is allowed for every rate and amount, so a bill may leave out ginning, pressing,
        // other charges or seed.
        if (r.GinningRatePerQtl < 0 || r.PressingRatePerBale < 0 || r.OtherCharges < 0 || r.SeedRatePerQtl < 0 || r.SeedKg < 0)
            throw new BusinessRuleException("Rates and amounts cannot be negative.");
        // Both bounds are inclusive, so 0 % and 28 % are accepted.
        if (r.GstPercent is < 0 or > 28) throw new BusinessRuleException("GST must be between 0 and 28 %.");
        // A seed rate is required only when the mill is buying some seed; with 0 kg the rate may
        // stay 0.
        if (r.SeedKg > 0 && r.SeedRatePerQtl <= 0) throw new BusinessRuleException("Enter the rate per quintal for the cotton seed the mill buys.");
        // The note is required only when other charges are above zero.
        if (r.OtherCharges > 0 && string.IsNullOrWhiteSpace(r.OtherNote)) throw new BusinessRuleException("Say what the other charges are for.");
    }

    /// <summary>Live maths for the bill form. Uses the same pure calculator the posting uses.</summary>
    public virtual async Task<JobBillCalcResult> PreviewBillAsync(SessionInfo s, JobBillInput r)
    {
        DocHelpers.Require(s, ViewPermission);
        // The input is validated before the connection opens, so bad input fails without any
        // query.
        CheckBill(r);
        await using var c = await _db.OpenAsync();
        // An empty id list skips the query and gives zero, so no IN clause is built over nothing.
        // SUM over no matching rows, or over another branch's ids, also comes back as 0 through
        // COALESCE.
        var sysalorG = r.GinningBatchIds.Count == 0 ? 0 : await c.ExecuteScalarAsync<long>("SELECT COALESCE(SUM(input_g), 0) FROM ginning_batches WHERE id IN @ids AND branch_id = @b", new { ids = r.GinningBatchIds, b = s.BranchId });
        // Bales are summed the same way as the ginning weight and narrowed to int when passed to
        // Calc.
        var bales = r.PressingIds.Count == 0 ? 0 : await c.ExecuteScalarAsync<long>("SELECT COALESCE(SUM(bale_count), 0) FROM bale_pressings WHERE id IN @ids AND branch_id = @b", new { ids = r.PressingIds, b = s.BranchId });
        // The inter-state flag uses the session's company and the party named in the request.
        return Calc(r, sysalorG, (int)bales, await InterStateAsync(c, null, s.CompanyId, r.PartyId));
    }

    /// <summary>
    /// Converts form units to stored units before calling JobBillCalc.Compute: rupees to paise,
    /// kilograms to grams and GST percent to basis points. LoadBillAsync reverses the GST step by
    /// dividing by 100, so 18 % maps to 1800.
    /// </summary>
    private static JobBillCalcResult Calc(JobBillInput r, long sysalorG, int bales, bool inter) => JobBillCalc.Compute(
        sysalorG, bales, Money.FromRupees(r.GinningRatePerQtl).Paise, Money.FromRupees(r.PressingRatePerBale).Paise, Money.FromRupees(r.OtherCharges).Paise,
        BasisPoints.FromPercent(r.GstPercent).Value, inter, Weight.FromKg(r.SeedKg).Grams, Money.FromRupees(r.SeedRatePerQtl).Paise);

    public virtual async Task<IReadOnlyList<JobBill>> ListBillsAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // BETWEEN includes both end dates, compared as DbFormat.Date strings. Bills come newest id
        // first.
        var ids = await conn.QueryAsync<long>("SELECT id FROM jobwork_bills WHERE branch_id = @b AND bill_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<JobBill>();
        // Each bill is loaded one after another on the same connection, with three queries per
        // bill: the header, its ginning batches and its pressings.
        foreach (var id in ids) list.Add(await LoadBillAsync(conn, null, id));
        return list;
    }

    public virtual async Task<JobBill?> GetBillAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // A missing bill gives a null branch, which never equals the session branch. So a missing
        // bill and another branch's bill both return null.
        var branch = await conn.ExecuteScalarAsync<long?>("SELECT branch_id FROM jobwork_bills WHERE id = @id", new { id });
        return branch == s.BranchId ? await LoadBillAsync(conn, null, id) : null;
    }

    private static async Task<JobBill> LoadBillAsync(SqliteConnection c, SqliteTransaction? tx, long id)
    {
        // The party join is inner, so the bill's party row must exist. The seed batch is a LEFT
        // JOIN, so a bill without a seed batch gets a null SeedBatchNo. QuerySingleAsync throws if
        // the id matches nothing.
        var h = await c.QuerySingleAsync<(long Id, string BillNo, string BillDate, long PartyId, string PartyName, string? PartyGstin, long SysalorG, long Bales,
            long GinningRateP, long PressingRateP, long GinningP, long PressingP, long OtherP, string? OtherNote, long TaxableP, long GstBp, long InterState, long CgstP, long SgstP, long IgstP,
            long SeedG, long SeedRateP, long SeedP, string? SeedBatchNo, long RoundOffP, long NetP, string Status, string? Remarks, string? CancelReason)>(
            @"SELECT jb.id, jb.bill_no, jb.bill_date, jb.party_id, p.name, p.gstin, jb.sysalor_g, jb.bale_count, jb.ginning_rate_p, jb.pressing_rate_p,
       jb.ginning_p, jb.pressing_p, jb.other_p, jb.other_note, jb.taxable_p, jb.gst_bp, jb.inter_state, jb.cgst_p, jb.sgst_p, jb.igst_p,
       jb.seed_g, jb.seed_rate_p, jb.seed_p, sb.batch_no, jb.round_off_p, jb.net_p, jb.status, jb.remarks, jb.cancel_reason
FROM jobwork_bills jb JOIN parties p ON p.id = jb.party_id LEFT JOIN stock_batches sb ON sb.id = jb.seed_batch_id WHERE jb.id = @id", new { id }, tx);
        // The bill's ginning batches come through its jobwork_bill_work links and reuse the
        // unbilled record shape.
        var gin = await c.QueryAsync<(long Id, string No, string Date, long InputG)>(
            @"SELECT gb.id, gb.batch_no, gb.batch_date, gb.input_g FROM jobwork_bill_work w JOIN ginning_batches gb ON gb.id = w.ginning_batch_id WHERE w.bill_id = @id ORDER BY gb.id", new { id }, tx);
        var press = await c.QueryAsync<(long Id, string No, string Date, long BaleCount)>(
            @"SELECT p.id, p.press_no, p.press_date, p.bale_count FROM jobwork_bill_work w JOIN bale_pressings p ON p.id = w.pressing_id WHERE w.bill_id = @id ORDER BY p.id", new { id }, tx);
        // Totals are taken as stored rather than recomputed, so the bill shows what was posted
        // even if the calculator changes. inter_state is stored as 1 or 0.
        var result = new JobBillCalcResult(h.SysalorG, (int)h.Bales, h.GinningP, h.PressingP, h.OtherP, h.TaxableP, h.InterState == 1, h.CgstP, h.SgstP, h.IgstP, h.SeedG, h.SeedP, h.RoundOffP, h.NetP);
        // Stored paise rates convert back to rupees, and basis points to percent, for example 500
        // to 5.
        return new JobBill(h.Id, h.BillNo, h.BillDate, h.PartyId, h.PartyName, h.PartyGstin,
            new Money(h.GinningRateP).Rupees, new Money(h.PressingRateP).Rupees, h.GstBp / 100m, h.OtherNote, new Money(h.SeedRateP).Rupees, h.SeedBatchNo, result, h.Status, h.Remarks, h.CancelReason,
            gin.Select(g => new UnbilledGinning(g.Id, g.No, g.Date, new Weight(g.InputG).Kg)).ToList(),
            press.Select(p => new UnbilledPressing(p.Id, p.No, p.Date, (int)p.BaleCount)).ToList());
    }

    /// <summary>
    /// Mutable row with settable properties so a query can fill it column by column; non-null
    /// strings default to empty.
    /// </summary>
    private sealed class ReceiptRow
    {
        public long Id { get; set; }
        public string ReceiptNo { get; set; } = "";
        public string ReceiptDate { get; set; } = "";
        public long PartyId { get; set; }
        public string PartyName { get; set; } = "";
        public long? WeighmentId { get; set; }
        public string? SlipNo { get; set; }
        public string? VehicleNumber { get; set; }
        public long GodownId { get; set; }
        public string GodownName { get; set; } = "";
        public long ItemId { get; set; }
        public string ItemName { get; set; } = "";
        public long? VarietyId { get; set; }
        public string? VarietyName { get; set; }
        public long Bags { get; set; }
        public long QtyG { get; set; }
        public long? MoistureBp { get; set; }
        public long? BatchId { get; set; }
        public string Status { get; set; } = "";
        public string? Remarks { get; set; }
        public string? CancelReason { get; set; }
        public long RowVersion { get; set; }

        /// <summary>
        /// Grams become kilograms, bags are narrowed to int, and a null moisture value stays null
        /// instead of becoming 0.
        /// </summary>
        public JobReceipt ToReceipt() => new(Id, ReceiptNo, ReceiptDate, PartyId, PartyName, WeighmentId, SlipNo, VehicleNumber,
            GodownId, GodownName, ItemId, ItemName, VarietyId, VarietyName, (int)Bags, new Weight(QtyG).Kg,
            MoistureBp is { } m ? (int)m : null, BatchId, Status, Remarks, CancelReason, RowVersion);
    }
}
