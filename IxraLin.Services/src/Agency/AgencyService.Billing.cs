/*
 * Reads agency ginning work and agency work bills for the session's branch, and works out an
 * unsaved bill from a chosen set of batches and pressings. Every public method first checks the
 * view permission. Outturn and unbilled reports query posted agency ginning batches and pressings;
 * a row's link in agency_bill_work decides whether it counts as billed. A preview validates the
 * input, sums the chosen work, decides inter-state from the company's and the agency party's
 * states, and hands paise, grams and basis points to AgencyBillCalc.Compute. Stored bills are read
 * back through LoadBillAsync, which maps the header into BillRow and adds the linked work.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.JobWork;
using IxraLin.Services.Sales;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Agency;

/// <summary>
/// Agency ginning settlement. An agency hands sysalor to the mill, has it ginned (and pressed),
/// and is billed: a charge per quintal of sysalor ginned, a charge per bale pressed, plus other
/// charges — an "agency work bill", kept apart from the bills the mill raises on its own buyers.
///
/// Ginning batches and pressings are tied to a bill through the `agency_bill_work` link table.
/// The expected outturn comes from the ginning settings; the bill charges on the SYSALOR that
/// went in, not the lint that came out.
/// </summary>
public partial class AgencyService
{
    /// <summary>What each agency batch took in and gave back, alongside the expected lint
    /// outturn (%) from the ginning settings.</summary>
    public virtual async Task<IReadOnlyList<OutturnRow>> OutturnAsync(SessionInfo s, DateOnly from, DateOnly to, long? agencyId = null)
    {
        // The permission check runs before any connection is opened, so a caller without view
        // rights never reaches the database.
        DocHelpers.Require(s, ViewPermission);
        // The settings are read once per call, and the same standard percent is copied onto every
        // row rather than looked up per batch.
        decimal standard = (await settings.GetAsync(s)).AgencyOutturnPercent;
        // The date range includes both ends. BillNo is null for batches not yet on any bill.
        await using var conn = await db.OpenAsync();
        // Lint out is the ginning_outputs in LINT-category items; sysalor in is the batch input.
        var rows = await conn.QueryAsync<(long Id, string No, string Date, long AgencyId, string AgencyName, long SysalorG, long LintG, long SeedG, string? BillNo)>(
            """
            SELECT gb.id, gb.batch_no, gb.batch_date, gb.agency_id, a.name, gb.input_g,
                   COALESCE((SELECT SUM(o.qty_g) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'LINT'), 0),
                   COALESCE((SELECT SUM(o.qty_g) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'COTTON_SEED'), 0),
                   (SELECT ab.bill_no FROM agency_bill_work w JOIN agency_bills ab ON ab.id = w.bill_id WHERE w.ginning_batch_id = gb.id)
            FROM ginning_batches gb JOIN agencies a ON a.id = gb.agency_id
            WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.owner_kind = 'AGENCY' AND gb.batch_date BETWEEN @from AND @to
              AND (@agencyId IS NULL OR gb.agency_id = @agencyId)
            ORDER BY gb.batch_date, gb.id
            """,
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to), agencyId });
        // Stored quantities are grams and are turned into kilograms here through Weight. The bill
        // number stays null when no agency_bill_work row points at the batch.
        return rows.Select(r => new OutturnRow(r.Id, r.No, r.Date, r.AgencyId, r.AgencyName, new Weight(r.SysalorG).Kg, new Weight(r.LintG).Kg,
            new Weight(r.SeedG).Kg, standard, r.BillNo)).ToList();
    }

    /// <summary>Posted agency ginning batches not yet on any agency bill, and posted agency
    /// pressings not yet on one.</summary>
    public virtual async Task<AgencyUnbilled> UnbilledAsync(SessionInfo s, long agencyId)
    {
        // Both lists are limited to the session's branch, POSTED status and AGENCY ownership for
        // the one agency asked for.
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // NOT EXISTS drops any batch that already has a link row in agency_bill_work. What is left
        // is ordered by id, not by date.
        var gin = await conn.QueryAsync<(long Id, string No, string Date, long Sysalor, long Lint)>(
            """
            SELECT gb.id, gb.batch_no, gb.batch_date, gb.input_g, COALESCE((SELECT SUM(o.qty_g) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'LINT'), 0) FROM ginning_batches gb
            WHERE gb.branch_id = @b AND gb.status = 'POSTED' AND gb.owner_kind = 'AGENCY' AND gb.agency_id = @agencyId
              AND NOT EXISTS (SELECT 1 FROM agency_bill_work w WHERE w.ginning_batch_id = gb.id) ORDER BY gb.id
            """, new { b = s.BranchId, agencyId });
        // Pressings are filtered the same way, using the pressing_id column of the same link
        // table.
        var press = await conn.QueryAsync<(long Id, string No, string Date, long Bales)>(
            """
            SELECT p.id, p.press_no, p.press_date, p.bale_count FROM bale_pressings p
            WHERE p.branch_id = @b AND p.status = 'POSTED' AND p.owner_kind = 'AGENCY' AND p.agency_id = @agencyId
              AND NOT EXISTS (SELECT 1 FROM agency_bill_work w WHERE w.pressing_id = p.id) ORDER BY p.id
            """, new { b = s.BranchId, agencyId });
        // No transaction is passed, so the seed balance is read on its own, outside any write.
        var seed = await SeedStockAsync(conn, null, s.BranchId, agencyId);
        // This is null when the agency id matches no row or its party is not found, because the
        // inner join then returns nothing.
        var party = await conn.ExecuteScalarAsync<string?>("SELECT p.name FROM agencies a JOIN parties p ON p.id = a.party_id WHERE a.id = @agencyId", new { agencyId });
        // The bale count comes back as a long from SQLite and is narrowed to int here.
        return new AgencyUnbilled(
            gin.Select(g => new UnbilledAgencyGinning(g.Id, g.No, g.Date, new Weight(g.Sysalor).Kg, new Weight(g.Lint).Kg)).ToList(),
            press.Select(p => new UnbilledPressing(p.Id, p.No, p.Date, (int)p.Bales)).ToList(), new Weight(seed).Kg, party);
    }

    /// <summary>The cotton seed of this agency we hold, summed over the agency-owned stock
    /// batches' movements.</summary>
    private static Task<long> SeedStockAsync(SqliteConnection c, SqliteTransaction? tx, long branchId, long agencyId) =>
        c.ExecuteScalarAsync<long>(
            """
            SELECT COALESCE(SUM(m.qty_in_g - m.qty_out_g), 0) FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN items i ON i.id = m.item_id
            WHERE m.branch_id = @branchId AND i.category = 'COTTON_SEED' AND b.owner_kind = 'AGENCY' AND b.agency_id = @agencyId
            """, new { branchId, agencyId }, tx);

    /// <summary>
    /// Returns null when the agency id matches no row or the agency has no party_id.
    /// InterStateAsync treats that null as intra-state.
    /// </summary>
    private static async Task<long?> BillingPartyAsync(SqliteConnection c, SqliteTransaction? tx, long agencyId) =>
        await c.ExecuteScalarAsync<long?>("SELECT party_id FROM agencies WHERE id = @agencyId", new { agencyId }, tx);

    /// <summary>Inter-state = seller and party in different states. Until the company's state
    /// is known, treat as intra-state (no IGST on a guess).</summary>
    private static async Task<bool> InterStateAsync(SqliteConnection c, SqliteTransaction? tx, long companyId, long? partyId)
    {
        // No party means intra-state, with no company lookup at all.
        if (partyId is null) return false;
        // QuerySingleAsync throws if the company id matches no row, so a missing company fails the
        // call instead of giving a default.
        var seller = await c.QuerySingleAsync<(string? StateCode, string? Gstin)>("SELECT state_code, gstin FROM companies WHERE id = @companyId", new { companyId }, tx);
        // A missing party row yields a default tuple with both fields null, and it is handled like
        // a party of unknown state.
        var party = await c.QuerySingleOrDefaultAsync<(string? StateCode, string? Gstin)>("SELECT state_code, gstin FROM parties WHERE id = @partyId", new { partyId }, tx);
        string? sellerState = IxraLin.Services.Sales.SalesCalc.StateOf(seller.StateCode, seller.Gstin);
        // An unknown party state falls back to the seller's state, so the comparison below comes
        // out equal and the bill stays intra-state.
        string? partyState = IxraLin.Services.Sales.SalesCalc.StateOf(party.StateCode, party.Gstin) ?? sellerState;
        // Both states must be known and differ. For example, seller state "24" and party state
        // "27" give true. An unknown seller state gives false whatever the party's state is.
        return sellerState is not null && partyState is not null && sellerState != partyState;
    }

    // ---------- bills ----------

    private static void CheckBill(AgencyBillInput r)
    {
        // Zero is allowed for every rate and amount, so a bill may charge only ginning, only
        // pressing, or nothing at all.
        if (r.GinningRatePerQtl < 0m || r.PressingRatePerBale < 0m || r.OtherCharges < 0m || r.SeedRatePerQtl < 0m || r.SeedKg < 0m || r.Deduction < 0m) throw new BusinessRuleException("Rates and amounts cannot be negative.");
        // Both ends are inclusive: 0 and 28 pass, while 28.5 throws.
        if (r.GstPercent < 0m || r.GstPercent > 28m) throw new BusinessRuleException("GST must be between 0 and 28 %.");
        // Seed the mill takes must carry a positive rate. A rate given with zero seed is not
        // rejected.
        if (r.SeedKg > 0m && r.SeedRatePerQtl <= 0m) throw new BusinessRuleException("Enter the rate per quintal for the cotton seed the mill buys.");
        // A note is needed only when the matching amount is above zero. A whitespace-only note
        // counts as missing.
        if (r.OtherCharges > 0m && string.IsNullOrWhiteSpace(r.OtherNote)) throw new BusinessRuleException("Say what the other charges are for.");
        if (r.Deduction > 0m && string.IsNullOrWhiteSpace(r.DeductionNote)) throw new BusinessRuleException("Say what the deduction is for (e.g. outturn shortfall).");
    }

    private static async Task<(long SysalorG, long LintG, long Bales)> WorkTotalsAsync(SqliteConnection c, SqliteTransaction? tx, long branchId, AgencyBillInput r)
    {
        // With nothing selected the totals are zero and no query runs. IN treats a repeated id as
        // one, so a duplicate id is counted once, and another branch's id is not counted. The inner
        // COALESCE covers a batch with no lint output, and the outer one covers ids that match no
        // batch.
        var (sysalorG, lintG) = r.GinningBatchIds.Count == 0 ? (0L, 0L)
            : await c.QuerySingleAsync<(long, long)>("SELECT COALESCE(SUM(gb.input_g), 0), COALESCE(SUM(COALESCE((SELECT SUM(o.qty_g) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'LINT'), 0)), 0) FROM ginning_batches gb WHERE gb.id IN @ids AND gb.branch_id = @branchId", new { ids = r.GinningBatchIds, branchId }, tx);
        // A duplicate pressing id counts once, an id from another branch is ignored, and ids that
        // match nothing give 0 through COALESCE.
        long bales = r.PressingIds.Count == 0 ? 0L : await c.ExecuteScalarAsync<long>("SELECT COALESCE(SUM(bale_count), 0) FROM bale_pressings WHERE id IN @ids AND branch_id = @branchId", new { ids = r.PressingIds, branchId }, tx);
        return (sysalorG, lintG, bales);
    }

    /// <summary>Computes the bill for the selected batches and pressings without saving it.
    /// Grams out of the batches; paise throughout.</summary>
    public virtual async Task<AgencyBillCalcResult> PreviewBillAsync(SessionInfo s, AgencyBillInput r)
    {
        // CheckBill runs before the connection opens, so invalid rates are rejected without
        // touching the database.
        DocHelpers.Require(s, ViewPermission);
        CheckBill(r);
        await using var c = await db.OpenAsync();
        var (sysalorG, lintG, bales) = await WorkTotalsAsync(c, null, s.BranchId, r);
        // The billing party comes from r.AgencyId, and its state decides CGST/SGST versus IGST.
        // The bale total is narrowed to int before Calc.
        return Calc(r, sysalorG, lintG, (int)bales, await InterStateAsync(c, null, s.CompanyId, await BillingPartyAsync(c, null, r.AgencyId)));
    }

    /// <summary>
    /// Converts the entered units to the integer units the calculator expects: rupees to paise,
    /// percent to basis points and kilograms to grams. For example, a GST of 5 becomes 500 basis
    /// points, and a ginning rate of 12.50 rupees becomes 1250 paise.
    /// </summary>
    private static AgencyBillCalcResult Calc(AgencyBillInput r, long sysalorG, long lintG, int bales, bool inter) =>
        AgencyBillCalc.Compute(sysalorG, lintG, bales, Money.FromRupees(r.GinningRatePerQtl).Paise, Money.FromRupees(r.PressingRatePerBale).Paise,
            Money.FromRupees(r.OtherCharges).Paise, BasisPoints.FromPercent(r.GstPercent).Value, inter, Money.FromRupees(r.Deduction).Paise,
            Weight.FromKg(r.SeedKg).Grams, Money.FromRupees(r.SeedRatePerQtl).Paise);

    /// <summary>
    /// Both ends of the date range are included, and the newest bill id comes first.
    /// </summary>
    public virtual async Task<IReadOnlyList<AgencyBill>> ListBillsAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var ids = await conn.QueryAsync<long>("SELECT id FROM agency_bills WHERE branch_id = @b AND bill_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<AgencyBill>();
        // Each bill is loaded one after another on the same connection, with its own header, batch
        // and pressing queries.
        foreach (var id in ids) list.Add(await LoadBillAsync(conn, null, id));
        return list;
    }

    /// <summary>
    /// Returns null both when the id matches no bill and when the bill belongs to another branch,
    /// so callers cannot tell the two cases apart.
    /// </summary>
    public virtual async Task<AgencyBill?> GetBillAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // ExecuteScalarAsync gives null for a missing row, and null never equals the session
        // branch.
        var branch = await conn.ExecuteScalarAsync<long?>("SELECT branch_id FROM agency_bills WHERE id = @id", new { id });
        return branch == s.BranchId ? await LoadBillAsync(conn, null, id) : null;
    }

    /// <summary>
    /// Callers must check the id first: QuerySingleAsync throws when no header row comes back.
    /// </summary>
    private static async Task<AgencyBill> LoadBillAsync(SqliteConnection c, SqliteTransaction? tx, long id)
    {
        // Agency and party are inner joins, so a bill whose agency or party row is missing returns
        // no row and makes the load throw. The seed batch is a LEFT JOIN, so SeedLotNo is null on
        // a bill without seed.
        var h = await c.QuerySingleAsync<BillRow>(
            """
            SELECT ab.id AS Id, ab.bill_no AS BillNo, ab.bill_date AS BillDate, ab.agency_id AS AgencyId, a.name AS AgencyName, p.name AS PartyName,
                   p.gstin AS PartyGstin, ab.sysalor_g AS SysalorG, ab.lint_g AS LintG, ab.bale_count AS BaleCount, ab.ginning_rate_p AS GinningRateP,
                   ab.pressing_rate_p AS PressingRateP, ab.ginning_p AS GinningP, ab.pressing_p AS PressingP, ab.other_p AS OtherP, ab.other_note AS OtherNote,
                   ab.taxable_p AS TaxableP, ab.gst_bp AS GstBp, ab.inter_state AS InterState, ab.cgst_p AS CgstP, ab.sgst_p AS SgstP, ab.igst_p AS IgstP,
                   ab.deduction_p AS DeductionP, ab.deduction_note AS DeductionNote, ab.seed_g AS SeedG, ab.seed_rate_p AS SeedRateP, ab.seed_p AS SeedP,
                   sb.batch_no AS SeedLotNo, ab.round_off_p AS RoundOffP, ab.net_p AS NetP, ab.status AS Status, ab.remarks AS Remarks, ab.cancel_reason AS CancelReason
            FROM agency_bills ab JOIN agencies a ON a.id = ab.agency_id JOIN parties p ON p.id = ab.party_id
            LEFT JOIN stock_batches sb ON sb.id = ab.seed_batch_id WHERE ab.id = @id
            """, new { id }, tx);
        // Per-batch sysalor and lint are read live from the batches, while the header totals above
        // are the stored ones.
        var gin = await c.QueryAsync<(long Id, string No, string Date, long Sysalor, long Lint)>(
            """
            SELECT gb.id, gb.batch_no, gb.batch_date, gb.input_g, COALESCE((SELECT SUM(o.qty_g) FROM ginning_outputs o JOIN items i ON i.id = o.item_id WHERE o.ginning_batch_id = gb.id AND i.category = 'LINT'), 0) FROM agency_bill_work w JOIN ginning_batches gb ON gb.id = w.ginning_batch_id WHERE w.bill_id = @id ORDER BY gb.id
            """, new { id }, tx);
        // Linked pressings are listed by id, with bale counts read from the pressing rows rather
        // than from the header.
        var press = await c.QueryAsync<(long Id, string No, string Date, long Bales)>(
            "SELECT p.id, p.press_no, p.press_date, p.bale_count FROM agency_bill_work w JOIN bale_pressings p ON p.id = w.pressing_id WHERE w.bill_id = @id ORDER BY p.id", new { id }, tx);
        // The calculation result is rebuilt from the stored header figures, not recomputed, so
        // later changes to rates or settings do not move an existing bill. inter_state is stored
        // as an integer, and only 1 reads as true.
        var calc = new AgencyBillCalcResult(h.SysalorG, h.LintG, (int)h.BaleCount, h.GinningP, h.PressingP, h.OtherP, h.TaxableP,
            h.InterState == 1, h.CgstP, h.SgstP, h.IgstP, h.DeductionP, h.SeedG, h.SeedP, h.RoundOffP, h.NetP);
        // Stored paise rates go back to rupees, and basis points go back to percent: 1800 divided
        // by 100 gives 18.
        return new AgencyBill(h.Id, h.BillNo, h.BillDate, h.AgencyId, h.AgencyName, h.PartyName, h.PartyGstin,
            new Money(h.GinningRateP).Rupees, new Money(h.PressingRateP).Rupees, h.GstBp / 100m, h.OtherNote, h.DeductionNote,
            new Money(h.SeedRateP).Rupees, h.SeedLotNo, calc, h.Status, h.Remarks, h.CancelReason,
            gin.Select(g => new UnbilledAgencyGinning(g.Id, g.No, g.Date, new Weight(g.Sysalor).Kg, new Weight(g.Lint).Kg)).ToList(),
            press.Select(p => new UnbilledPressing(p.Id, p.No, p.Date, (int)p.Bales)).ToList());
    }

    /// <summary>The row shape an agency-arrival query maps into. Never returned to a caller —
    /// <see cref="AgencyArrival"/> is the projected record.</summary>
    private sealed class ArrivalRow
    {
        public long Id { get; set; }
        public long AgencyId { get; set; }
        public long? WeighmentId { get; set; }
        public string SlipNo { get; set; } = "";
        public string VehicleNumber { get; set; } = "";
        public string Village { get; set; } = "";
        public string AgencyRef { get; set; } = "";
        public long GodownId { get; set; }
        public long ItemId { get; set; }
        public long? VarietyId { get; set; }
        public string? VarietyName { get; set; }
        public long Bags { get; set; }
        public long QtyG { get; set; }
        public long? MoistureBp { get; set; }
        public long RateP { get; set; }
        public long AmountP { get; set; }
        public long? BatchId { get; set; }
        public string? Remarks { get; set; }
        public string? CancelReason { get; set; }
        public long RowVersion { get; set; }
        public string ArrivalNo { get; set; } = "";
        public string ArrivalDate { get; set; } = "";
        public string AgencyName { get; set; } = "";
        public string FarmerName { get; set; } = "";
        public string GodownName { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Status { get; set; } = "";

        /// <summary>
        /// Bags are narrowed to int, grams become kilograms, and the rate goes from paise to
        /// rupees. AmountP is passed on still in paise. MoistureBp stays null when absent instead
        /// of becoming 0.
        /// </summary>
        public AgencyArrival ToArrival() => new(
            Id, ArrivalNo, ArrivalDate, AgencyId, AgencyName, WeighmentId, SlipNo, VehicleNumber, FarmerName, Village, AgencyRef,
            GodownId, GodownName, ItemId, ItemName, VarietyId, VarietyName, (int)Bags, new Weight(QtyG).Kg,
            MoistureBp is null ? null : (int?)MoistureBp.GetValueOrDefault(), new Money(RateP).Rupees, AmountP,
            BatchId, Status, Remarks, CancelReason, RowVersion);
    }

    /// <summary>The row shape an agency-bill header query maps into.</summary>
    private sealed class BillRow
    {
        public long Id { get; set; }
        public long AgencyId { get; set; }
        public string? PartyGstin { get; set; }
        public long SysalorG { get; set; }
        public long LintG { get; set; }
        public long BaleCount { get; set; }
        public long GinningRateP { get; set; }
        public long PressingRateP { get; set; }
        public long GinningP { get; set; }
        public long PressingP { get; set; }
        public long OtherP { get; set; }
        public string? OtherNote { get; set; }
        public long TaxableP { get; set; }
        /// <summary>
        /// Basis points: one percent is 100, which LoadBillAsync divides by 100 to get the percent
        /// back.
        /// </summary>
        public long GstBp { get; set; }
        /// <summary>
        /// Stored as an integer flag. LoadBillAsync treats only 1 as inter-state.
        /// </summary>
        public long InterState { get; set; }
        public long CgstP { get; set; }
        public long SgstP { get; set; }
        public long IgstP { get; set; }
        public long DeductionP { get; set; }
        public string? DeductionNote { get; set; }
        public long SeedG { get; set; }
        public long SeedRateP { get; set; }
        public long SeedP { get; set; }
        public string? SeedLotNo { get; set; }
        /// <summary>
        /// Kept as stored in paise and passed into the rebuilt calculation result unchanged, as are
        /// the net and tax amounts beside it.
        /// </summary>
        public long RoundOffP { get; set; }
        public long NetP { get; set; }
        public string? Remarks { get; set; }
        public string? CancelReason { get; set; }
        /// <summary>
        /// Non-null text columns default to an empty string, so a mapped header never holds null
        /// for these.
        /// </summary>
        public string BillNo { get; set; } = "";
        public string BillDate { get; set; } = "";
        public string AgencyName { get; set; } = "";
        public string PartyName { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
