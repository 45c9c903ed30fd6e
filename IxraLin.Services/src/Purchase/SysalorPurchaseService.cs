/*
 * Builds and keeps Sysalor purchase bills. ListPendingWeighmentsAsync offers weighments still open
 * for billing. ListAsync and GetAsync read bills through the shared BillSelect text and Map.
 * PreviewAsync and SaveAsync both price a bill through ToCalcInput and SysalorCalc.Compute, using
 * the stored moisture rule for an edited bill and the current ginning settings for a new one.
 * SaveAsync does its checks, bill write, stock batch, stock movement, lot check and accounting
 * posting inside one unit of work that commits only at the end. CancelAsync removes the stock
 * movement, marks the bill cancelled and calls the same posting method again.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Purchase;

/// <summary>
/// Sysalor purchase bills. A bill is made against a completed Sysalor weighment — the weighed net
/// comes from the weighment, so there is no double entry. The quality deduction and the other charges
/// are entered in rupees on the bill, moisture is deducted from the weight, and every figure is
/// computed by <see cref="SysalorCalc"/>. Multi-tenant; saving is transactional. A posted
/// bill is cancelled, not deleted.
/// </summary>
public class SysalorPurchaseService
{
    /// <summary>
    /// Opens a fresh connection for each read and is handed to UnitOfWork for the transactional
    /// saves and cancels.
    /// </summary>
    private readonly SqliteConnectionFactory db;
    private readonly NumberingService numbering;
    private readonly AuditService audit;
    private readonly GinningSettingsService ginning;
    /// <summary>
    /// Consulted only in SaveAsync; cancelling and reading bills do not call it.
    /// </summary>
    private readonly ILicenseGuard license;
    /// <summary>
    /// Supplies both the UTC timestamp written on rows and the business date a new bill is numbered
    /// and dated by.
    /// </summary>
    private readonly IClock clock;

    /// <summary>
    /// GetAsync checks this permission, and PreviewAsync and the final re-read in SaveAsync both go
    /// through GetAsync, so those paths need it as well.
    /// </summary>
    public const string ViewPermission = "PURCHASE.VIEW";
    public const string CreatePermission = "PURCHASE.CREATE";
    public const string CancelPermission = "PURCHASE.CANCEL";
    /// <summary>
    /// Numbering series key; SaveAsync ensures it per branch and financial year with the prefix
    /// "KP/{fyCode}/" and a width of 5 before drawing a number.
    /// </summary>
    private const string Series = "SYSALOR_PURCHASE";

    public SysalorPurchaseService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
        GinningSettingsService ginning, ILicenseGuard license, IClock clock)
    {
        this.db = db;
        this.numbering = numbering;
        this.audit = audit;
        this.ginning = ginning;
        this.license = license;
        this.clock = clock;
    }

    /// <summary>Completed Sysalor inward weighments with no live bill — what a bill is made against.</summary>
    public virtual async Task<IReadOnlyList<PendingSysalorWeighment>> ListPendingWeighmentsAsync(SessionInfo s)
    {
        // Takes no permission check and reads outside any transaction.
        await using var conn = await db.OpenAsync();
        // Keeps completed weighments of the session branch whose gate entry is an inward purchase
        // that is not cancelled, and drops any weighment that already has a POSTED bill. A
        // weighment whose only bill was cancelled shows up again. The LEFT JOIN keeps gate entries
        // that have no party, with a null name.
        var rows = await conn.QueryAsync<(long Id, string SlipNo, long GeId, string Vehicle, string Date,
            long? PartyId, string? PartyName, long? ItemId, long? VarietyId, long? Bags, long NetG)>(
            "SELECT w.id, w.slip_no, g.id, g.vehicle_number, w.business_date, g.party_id, p.name, g.item_id, g.variety_id, g.bags, w.net_g\n" +
            "FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id LEFT JOIN parties p ON p.id = g.party_id\n" +
            "WHERE w.branch_id = @b AND w.status = 'COMPLETED' AND g.purpose = 'INWARD_PURCHASE' AND g.status <> 'CANCELLED'\n" +
            "  AND NOT EXISTS (SELECT 1 FROM sysalor_purchases kp WHERE kp.weighment_id = w.id AND kp.status = 'POSTED')\n" +
            "ORDER BY w.id",
            new { b = s.BranchId });
        // Net grams become kilograms through Weight, and the bag count is narrowed from SQLite's
        // long to int?.
        return rows.Select(r => new PendingSysalorWeighment(r.Id, r.SlipNo, r.GeId, r.Vehicle, r.Date, r.PartyId, r.PartyName,
            r.ItemId, r.VarietyId, (int?)r.Bags, new Weight(r.NetG).Kg)).ToList();
    }

    /// <summary>
    /// Narrows the long columns SQLite returns to int for bags and the basis-point fields; a null
    /// moisture reading stays null.
    /// </summary>
    private static SysalorPurchase Map(BillDb d) => new(d.Id, d.BillNo, d.BillDate, d.Status, d.SeasonName,
        d.SupplierId, d.SupplierName, d.SupplierVillage, d.SupplierPhone, d.BrokerId, d.BrokerName,
        d.WeighmentId, d.SlipNo, d.VehicleNumber, d.GodownId, d.GodownName, d.ItemId, d.ItemName, d.VarietyId, d.VarietyName,
        d.GradeId, d.GradeName, (int)d.Bags, d.GrossG, d.BagTareG, d.BagDeductionG, (int?)d.MoistureBp, d.MoistureMode,
        (int)d.MoistureLimitBp, d.MoistureKgPerQtlG, (int)d.MoistureRateBp, d.MoistureDeductionG, d.NetG,
        d.RateP, d.EffectiveRateP, d.AmountP, d.QualityDeductionP, d.HamaliP, d.TransportP, d.OtherChargesP,
        d.OtherChargesNote, d.RoundOffP, d.PayableP, (int)d.BrokerCommissionBp, d.BrokerCommissionP,
        d.AdvanceP, d.AdvanceAccountId, d.AdvanceAccountName, d.Remarks, d.CancelReason, d.RowVersion);

    /// <summary>
    /// Both dates are formatted by DbFormat.Date and compared as stored values with BETWEEN, so
    /// both ends are included; the newest bill id comes first.
    /// </summary>
    public virtual async Task<IReadOnlyList<SysalorPurchase>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        const string sql = BillSelect + " WHERE kp.branch_id = @b AND kp.bill_date BETWEEN @from AND @to ORDER BY kp.id DESC";
        var rows = await conn.QueryAsync<BillDb>(sql, new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// A bill of another branch comes back as null, exactly like a missing id.
    /// </summary>
    public virtual async Task<SysalorPurchase?> GetAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        const string sql = BillSelect + " WHERE kp.id = @id AND kp.branch_id = @b";
        var d = await conn.QuerySingleOrDefaultAsync<BillDb>(sql, new { id, b = s.BranchId });
        return d is null ? null : Map(d);
    }

    /// <summary>The sysalor moisture rule currently in force — what a new bill is computed with.</summary>
    public virtual async Task<GinningSettings> CurrentRulesAsync(SessionInfo s) => await ginning.GetAsync(s);

    /// <summary>
    /// Turns the percentage settings into basis points and the kg-per-quintal figure into grams.
    /// For example, a 12 % limit becomes 1200 bp and 1 kg per quintal becomes 1000 g.
    /// </summary>
    private static MoistureRule RuleOf(GinningSettings g) => new(
        g.MoistureMode,
        BasisPoints.FromPercent(g.MoistureLimitPercent).Value,
        Weight.FromKg(g.MoistureKgPerQtl).Grams,
        BasisPoints.FromPercent(g.MoistureRatePercent).Value);

    /// <summary>Maps the form onto <see cref="SysalorCalc"/>'s input — the gross taken from whatever source it came.</summary>
    public static SysalorCalcInput ToCalcInput(SysalorPurchaseInput r, long grossG, string mode, int limitBp, long kgPerQtlG, int rateBp) => new(
        grossG,
        r.Bags,
        Weight.FromKg(r.BagTareKg).Grams,
        r.MoisturePercent is { } m ? BasisPoints.FromPercent(m).Value : null,
        mode,                                                             // a STORED PARAMETER — the admin's rule
        limitBp,
        kgPerQtlG,
        rateBp,
        Money.FromRupees(r.RatePerQtl).Paise,
        Money.FromRupees(r.QualityDeduction).Paise,
        Money.FromRupees(r.Hamali).Paise,
        Money.FromRupees(r.Transport).Paise,
        Money.FromRupees(r.OtherCharges).Paise,
        BasisPoints.FromPercent(r.BrokerCommissionPercent).Value);

    /// <summary>Computes the bill for whatever has been entered, without saving — the grid's live preview.</summary>
    public virtual async Task<SysalorCalcResult> PreviewAsync(SessionInfo s, SysalorPurchaseInput r, decimal grossKg)
    {
        // A bill that is being edited is priced with the rule it was computed with.
        SysalorPurchase? existing = r.Id != 0 ? await GetAsync(s, r.Id) : null;
        // An id that GetAsync cannot find in this branch falls back to the current rule, as a new
        // bill would.
        var rule = existing is not null
            ? new MoistureRule(existing.MoistureMode, existing.MoistureLimitBp, existing.MoistureKgPerQtlG, existing.MoistureRateBp)
            : RuleOf(await ginning.GetAsync(s));

        // The gross is typed in kilograms and converted to grams. Nothing is written, and the
        // advance and the references are not checked here.
        return SysalorCalc.Compute(ToCalcInput(r, Weight.FromKg(grossKg).Grams, rule.Mode, rule.LimitBp, rule.KgPerQtlG, rule.RateBp));
    }

    /// <summary>
    /// Posts or edits a bill. Validation covers the party, the godown, the item, the variety and (when
    /// the advance is paid now) the account. The moisture rule in force is snapshotted onto the bill
    /// and the gate's vehicle number is carried across.
    /// </summary>
    public virtual async Task<SysalorPurchase> SaveAsync(SessionInfo s, SysalorPurchaseInput r)
    {
        // The permission and the licence are checked before any database work starts.
        DocHelpers.Require(s, CreatePermission);
        license.EnsureTransactionsAllowed();

        // These checks run before the transaction opens. Moisture may be anywhere from 0 to 50
        // inclusive, and an advance of zero is accepted.
        if (r.Bags < 0) throw new BusinessRuleException("Bags cannot be negative.");
        if (r.MoisturePercent is { } mp && (mp < 0 || mp > 50)) throw new BusinessRuleException("Moisture must be between 0 and 50 %.");
        if (r.Advance < 0) throw new BusinessRuleException("Advance cannot be negative.");
        // A commission percentage above zero is refused unless a broker is chosen.
        if (r.BrokerCommissionPercent > 0 && r.BrokerId is null) throw new BusinessRuleException("Select the broker for the commission.");

        // The rule on the note now — a NEW bill is computed with it and it never changes afterwards.
        var rule = RuleOf(await ginning.GetAsync(s));

        // Every write below shares this transaction. A throw before CommitAsync means CommitAsync
        // is never reached.
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection;
        var tx = uow.Transaction;

        // Each reference is checked on the same connection and transaction before anything is
        // written, so the first failing check stops the save.
        await DocHelpers.CheckRefAsync(conn, tx, "parties", r.SupplierId, s, "Farmer / trader");
        await DocHelpers.CheckRefAsync(conn, tx, "parties", r.BrokerId, s, "Broker");
        await DocHelpers.CheckRefAsync(conn, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(conn, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(conn, tx, "varieties", r.VarietyId, s, "Variety");
        await DocHelpers.CheckRefAsync(conn, tx, "grades", r.GradeId, s, "Grade");

        // The category must be exactly SYSALOR. A missing item gives null and is refused too.
        var category = await conn.ExecuteScalarAsync<string?>("SELECT category FROM items WHERE id = @ItemId", new { r.ItemId }, tx);
        if (category != "SYSALOR")
            throw new BusinessRuleException("A sysalor purchase bill is for a Sysalor item. Choose the sysalor item.");

        if (r.Advance > 0)
        {
            // The account must belong to the session's company. A missing account or a null id
            // gives null, which fails the CASH-or-BANK test.
            var advanceKind = await conn.ExecuteScalarAsync<string?>(
                "SELECT kind FROM accounts WHERE id = @AdvanceAccountId AND company_id = @cid",
                new { AdvanceAccountId = r.AdvanceAccountId, cid = s.CompanyId }, tx);
            if (advanceKind is not ("CASH" or "BANK"))
                throw new BusinessRuleException("Choose the cash or bank account the advance is paid from.");
        }

        // Filled only when editing. It is read with the same BillSelect, scoped to the branch, and
        // it later supplies the stored rule, number, date and audit before-image.
        BillDb? existing = null;
        if (r.Id != 0)
        {
            const string existingSql = BillSelect + " WHERE kp.id = @Id AND kp.branch_id = @b";
            existing = await conn.QuerySingleOrDefaultAsync<BillDb>(existingSql, new { r.Id, b = s.BranchId }, tx)
                    ?? throw new BusinessRuleException("Bill not found.");
            if (existing.Status != "POSTED") throw new BusinessRuleException("A cancelled bill cannot be edited.");
            // This early check gives a clear message. The UPDATE's row_version condition repeats
            // it in case another save lands between this read and the write.
            if (existing.RowVersion != r.RowVersion)
                throw new BusinessRuleException("This bill was changed by someone else. Please reload and try again.");
            // Two nulls compare equal, so a manually keyed bill stays manual. Moving a bill onto
            // or off a weighment is refused.
            if (existing.WeighmentId != r.WeighmentId)
                throw new BusinessRuleException("The weighment of a saved bill cannot be changed. Cancel the bill and make a new one.");
        }

        // A NEW bill is computed with the CURRENT rule, and that rule is snapshotted onto the bill,
        // so the same sack is always billed the same way — even after the admin changes the rule. An
        // edited bill keeps the rule it was computed with.
        var billMode = existing is not null ? existing.MoistureMode : rule.Mode;
        // The stored basis-point columns are read as long and narrowed back to int for the
        // calculator.
        var billLimitBp = existing is not null ? (int)existing.MoistureLimitBp : rule.LimitBp;
        var billKgPerQtlG = existing is not null ? existing.MoistureKgPerQtlG : rule.KgPerQtlG;
        var billRateBp = existing is not null ? (int)existing.MoistureRateBp : rule.RateBp;

        // The gross comes from the weighment where there is one; a manually keyed bill takes the kg the user typed.
        long grossG;
        long? gateEntryId = null;
        string? vehicle = null;
        if (r.WeighmentId is { } wid)
        {
            // When no weighment matches, QuerySingleOrDefaultAsync returns the default tuple of
            // nulls and zeros, which the next check tests for. COALESCE turns a missing net into
            // 0.
            var w = await conn.QuerySingleOrDefaultAsync<(string? Status, long NetG, long GeId, string? Purpose, string? Vehicle, long BranchId)>(
                "SELECT w.status, COALESCE(w.net_g, 0), g.id, g.purpose, g.vehicle_number, w.branch_id\n" +
                "FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @wid", new { wid }, tx);
            // A weighment from another branch gets the same "not found" message as a missing one.
            if (w.Status is null && w.NetG == 0 && w.GeId == 0 && w.Purpose is null && w.Vehicle is null && w.BranchId == 0 || w.BranchId != s.BranchId)
                throw new BusinessRuleException("Weighment not found.");
            if (w.Status != "COMPLETED") throw new BusinessRuleException("The weighment is not completed (both gross and tare are needed).");
            if (w.Purpose != "INWARD_PURCHASE") throw new BusinessRuleException("Only 'Inward — sysalor purchase' weighments can be billed here.");

            // Looks for another POSTED bill on the weighment and excludes this bill's own id, so
            // re-saving an edited bill does not find itself. For a new bill, Id is 0.
            var billedAs = await conn.ExecuteScalarAsync<string?>(
                "SELECT bill_no FROM sysalor_purchases WHERE weighment_id = @wid AND status = 'POSTED' AND id <> @Id",
                new { wid, r.Id }, tx);
            if (billedAs is not null) throw new BusinessRuleException($"This weighment is already billed in {billedAs}.");

            // The weighment's net, which is gross minus vehicle tare, becomes this bill's gross;
            // bag tare and moisture come off it in SysalorCalc.
            grossG = w.NetG;
            // Only weighment bills carry a gate entry and vehicle. A manual bill stores null in
            // both.
            gateEntryId = w.GeId;
            vehicle = w.Vehicle;
        }
        else
        {
            // For a manual bill, the kilograms keyed on the form become the gross in grams.
            grossG = Weight.FromKg(r.GrossKg).Grams;
        }

        // Always prices with the bill's own rule values chosen above, never with the raw current
        // settings on an edit.
        var calc = SysalorCalc.Compute(ToCalcInput(r, grossG, billMode, billLimitBp, billKgPerQtlG, billRateBp));

        // Both figures are in paise. An advance equal to the payable passes; one paisa more is
        // refused.
        var advance = Money.FromRupees(r.Advance).Paise;
        if (advance > calc.PayableP) throw new BusinessRuleException("The advance is more than the amount payable on this bill.");

        // Formatted once, so the bill, the batch, the movement, the audit and the posting all
        // carry the same timestamp.
        var now = DbFormat.Utc(clock.UtcNow);
        long fyId;
        string billNo;
        string billDate;
        if (existing is null)
        {
            // The financial year is found for today's date, its series is ensured, and the next
            // number is drawn inside the transaction.
            var today = clock.Today;
            (fyId, var fyCode) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, Series, $"KP/{fyCode}/", 5);
            billNo = await numbering.NextAsync(uow, s.BranchId, fyId, Series);
            billDate = DbFormat.Date(today);
        }
        else
        {
            // An edited bill keeps its financial year, number and date, so saving it on a later
            // day does not move it.
            fyId = await conn.ExecuteScalarAsync<long>("SELECT fy_id FROM sysalor_purchases WHERE id = @Id", new { r.Id }, tx);
            billNo = existing.BillNo;
            billDate = existing.BillDate;
        }
        // Picks the company's active season that covers the bill date. When seasons overlap, the
        // one starting latest wins, and null is stored when none covers it.
        var seasonId = await conn.ExecuteScalarAsync<long?>(
            "SELECT id FROM seasons WHERE company_id = @cid AND is_active = 1 AND @billDate BETWEEN from_date AND to_date ORDER BY from_date DESC LIMIT 1",
            new { cid = s.CompanyId, billDate }, tx);

        // One anonymous object feeds both the INSERT and the UPDATE. Dapper binds by member name,
        // so names such as BagDeductionG and NetG come from calc. The moisture reading is stored
        // in basis points, or null when none was entered.
        var p = new
        {
            b = s.BranchId, fyId, seasonId, billNo, billDate,
            r.SupplierId, r.BrokerId, gateEntryId, r.WeighmentId, vehicle,
            r.GodownId, r.ItemId, r.VarietyId, r.GradeId, r.Bags,
            grossG = grossG, bagTare = Weight.FromKg(r.BagTareKg).Grams, calc.BagDeductionG,
            moisture = r.MoisturePercent is { } pct ? (int?)BasisPoints.FromPercent(pct).Value : null, mode = billMode, limit = billLimitBp, kg = billKgPerQtlG,
            rateBp = billRateBp,
            calc.MoistureDeductionG, calc.NetG, rate = Money.FromRupees(r.RatePerQtl).Paise, calc.EffectiveRateP, calc.AmountP,
            calc.QualityDeductionP, calc.HamaliP, calc.TransportP, calc.OtherChargesP,
            note = DocHelpers.Blank(r.OtherChargesNote), calc.RoundOffP, calc.PayableP,
            commissionBp = BasisPoints.FromPercent(r.BrokerCommissionPercent).Value, calc.BrokerCommissionP,
            advanceP = advance, advanceAcc = advance > 0 ? r.AdvanceAccountId : null,
            remarks = DocHelpers.Blank(r.Remarks),
            user = s.UserId, now, r.Id, rv = r.RowVersion,
        };

        long id;
        long batchId;
        if (existing is null)
        {
            // RETURNING id hands back the new row's key, which the batch and movement need.
            id = await conn.ExecuteScalarAsync<long>(
                "INSERT INTO sysalor_purchases (branch_id, fy_id, season_id, bill_no, bill_date, supplier_id, broker_id, gate_entry_id, weighment_id, vehicle_number,\n" +
                "    godown_id, item_id, variety_id, grade_id, bags, gross_g, bag_tare_g, bag_deduction_g, moisture_bp, moisture_mode, moisture_limit_bp,\n" +
                "    moisture_kg_per_qtl_g, moisture_rate_bp, moisture_deduction_g, net_g, rate_p, effective_rate_p, amount_p, quality_deduction_p,\n" +
                "    hamali_p, transport_p, other_charges_p, other_charges_note, round_off_p, payable_p, broker_commission_bp, broker_commission_p,\n" +
                "    advance_p, advance_account_id, remarks, created_by, created_at_utc)\n" +
                "VALUES (@b, @fyId, @seasonId, @billNo, @billDate, @SupplierId, @BrokerId, @gateEntryId, @WeighmentId, @vehicle,\n" +
                "    @GodownId, @ItemId, @VarietyId, @GradeId, @Bags, @grossG, @bagTare, @BagDeductionG, @moisture, @mode, @limit,\n" +
                "    @kg, @rateBp, @MoistureDeductionG, @NetG, @rate, @EffectiveRateP, @AmountP, @QualityDeductionP,\n" +
                "    @HamaliP, @TransportP, @OtherChargesP, @note, @RoundOffP, @PayableP, @commissionBp, @BrokerCommissionP,\n" +
                "    @advanceP, @advanceAcc, @remarks, @user, @now) RETURNING id", p, tx);
            batchId = await conn.ExecuteScalarAsync<long>(
                "INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, owner_kind, season_id, moisture_bp, created_at_utc)\n" +
                "VALUES (@b, @billNo, @ItemId, @VarietyId, 'PURCHASE', @id, 'OWN', @seasonId, @moisture, @now) RETURNING id",
                new { b = s.BranchId, billNo, r.ItemId, r.VarietyId, id, seasonId, moisture = p.moisture, now }, tx);
            await conn.ExecuteAsync("UPDATE sysalor_purchases SET batch_id = @batchId WHERE id = @id", new { batchId, id }, tx);
            // No before-image is written for an insert. The after-image holds the form input and
            // every computed figure.
            await audit.WriteAsync(uow, s.UserId, "sysalor_purchases", id, "INSERT", null, new { billNo, r, calc });
        }
        else
        {
            id = existing.Id;
            // An edit reuses the batch created when the bill was first posted.
            batchId = await conn.ExecuteScalarAsync<long>("SELECT batch_id FROM sysalor_purchases WHERE id = @id",
                new { id }, tx);
            // The bill number, date, financial year, season, weighment, gate entry, vehicle and
            // moisture-rule columns are left out. This keeps the snapshot taken at posting, and
            // row_version is bumped so older copies fail.
            var n = await conn.ExecuteAsync(
                "UPDATE sysalor_purchases SET supplier_id = @SupplierId, broker_id = @BrokerId, godown_id = @GodownId, item_id = @ItemId, variety_id = @VarietyId,\n" +
                "    grade_id = @GradeId, bags = @Bags, gross_g = @grossG, bag_tare_g = @bagTare, bag_deduction_g = @BagDeductionG, moisture_bp = @moisture,\n" +
                "    moisture_deduction_g = @MoistureDeductionG, net_g = @NetG, rate_p = @rate, effective_rate_p = @EffectiveRateP, amount_p = @AmountP,\n" +
                "    quality_deduction_p = @QualityDeductionP, hamali_p = @HamaliP, transport_p = @TransportP, other_charges_p = @OtherChargesP,\n" +
                "    other_charges_note = @note, round_off_p = @RoundOffP, payable_p = @PayableP, broker_commission_bp = @commissionBp,\n" +
                "    broker_commission_p = @BrokerCommissionP, advance_p = @advanceP, advance_account_id = @advanceAcc, remarks = @remarks,\n" +
                "    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1\n" +
                "WHERE id = @Id AND row_version = @rv", p, tx);
            // Zero rows means the row version moved after the earlier read, so the whole save is
            // abandoned.
            if (n == 0) throw new BusinessRuleException("This bill was changed by someone else. Please reload and try again.");
            // The batch follows any change of item, variety or moisture reading on the bill.
            await conn.ExecuteAsync("UPDATE stock_batches SET item_id = @ItemId, variety_id = @VarietyId, moisture_bp = @moisture WHERE id = @batchId",
                new { r.ItemId, r.VarietyId, p.moisture, batchId }, tx);
            // The bill's old purchase movement is removed so the INSERT below leaves one movement
            // that matches the new figures.
            await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'PURCHASE' AND doc_id = @id", new { id }, tx);
            // The row read before the update is logged as the before-image.
            await audit.WriteAsync(uow, s.UserId, "sysalor_purchases", id, "UPDATE", existing, new { r, calc });
        }

        // Stock is valued at amount minus quality deduction, leaving out hamali, transport, other
        // charges and round-off. For example, an amount of 5,000,000 paise less 50,000 quality
        // gives a value of 4,950,000.
        await conn.ExecuteAsync(
            "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,\n" +
            "    doc_type, doc_id, doc_no, created_by, created_at_utc)\n" +
            "VALUES (@b, @fyId, @billDate, @GodownId, @ItemId, @VarietyId, @batchId, @NetG, @Bags, @value, 'PURCHASE', @id, @billNo, @user, @now)",
            new
            {
                b = s.BranchId, fyId, billDate, r.GodownId, r.ItemId, r.VarietyId, batchId, calc.NetG, r.Bags,
                value = calc.AmountP - calc.QualityDeductionP, id, billNo, user = s.UserId, now,
            }, tx);

        // A sack can only be issued as much as there is on it.
        await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, [batchId]);

        // Runs inside the same transaction after the stock is written. CancelAsync makes this same
        // call after changing the status.
        await Accounts.Posting.PostSysalorPurchaseAsync(conn, tx, id, s.UserId, now);
        await uow.CommitAsync();
        // Re-read after the commit through GetAsync, so it returns the joined names and the new
        // row version.
        return (await GetAsync(s, id))!;
    }

    /// <summary>Cancels a bill — reversing its stock and its accounting. A bill is never deleted.</summary>
    public virtual async Task CancelAsync(SessionInfo s, long id, string reason)
    {
        // A reason is required before any database work, and it is stored on the bill and in the
        // audit.
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);

        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection;
        var tx = uow.Transaction;

        // A missing row yields the default tuple, so a null status together with a null batch
        // means not found.
        var row = await conn.QuerySingleOrDefaultAsync<(string Status, long? BatchId)>(
            "SELECT status, batch_id FROM sysalor_purchases WHERE id = @id AND branch_id = @b", new { id, b = s.BranchId }, tx);
        if (row.Status is null && row.BatchId is null) throw new BusinessRuleException("Bill not found.");
        // Any status other than POSTED is reported as already cancelled.
        if (row.Status != "POSTED") throw new BusinessRuleException("This bill is already cancelled.");

        var now = DbFormat.Utc(clock.UtcNow);

        // With the movement removed, the lot check refuses the cancel if stock from this batch has
        // already gone out. The whole cancel then stays uncommitted.
        await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'PURCHASE' AND doc_id = @id", new { id }, tx);
        if (row.BatchId is { } batchId)
            await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, [batchId]);
        // The status changes and row_version is bumped, so an edit still holding the old version
        // is refused.
        await conn.ExecuteAsync(
            "UPDATE sysalor_purchases SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now, id }, tx);
        // Called after the status update, inside the same transaction as the stock reversal.
        await Accounts.Posting.PostSysalorPurchaseAsync(conn, tx, id, s.UserId, now);
        // No before or after image is logged; the reason is passed in their place.
        await audit.WriteAsync(uow, s.UserId, "sysalor_purchases", id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }

    /// <summary>
    /// The moisture rule in storage units: mode, limit and rate in basis points, and the
    /// kg-per-quintal allowance in grams.
    /// </summary>
    private sealed record MoistureRule(string Mode, int LimitBp, long KgPerQtlG, int RateBp);

    /// <summary>
    /// Mirrors the BillSelect aliases one for one. Integer columns are long because that is how
    /// SQLite returns them, and Map narrows them.
    /// </summary>
    private sealed record BillDb(long Id, string BillNo, string BillDate, string Status, string? SeasonName,
        long SupplierId, string SupplierName, string? SupplierVillage, string? SupplierPhone, long? BrokerId, string? BrokerName,
        long? WeighmentId, string? SlipNo, string? VehicleNumber, long GodownId, string GodownName, long ItemId, string ItemName,
        long? VarietyId, string? VarietyName, long? GradeId, string? GradeName, long Bags, long GrossG, long BagTareG, long BagDeductionG,
        long? MoistureBp, string? MoistureMode, long MoistureLimitBp, long MoistureKgPerQtlG, long MoistureRateBp, long MoistureDeductionG, long NetG,
        long RateP, long EffectiveRateP, long AmountP, long QualityDeductionP, long HamaliP, long TransportP, long OtherChargesP,
        string? OtherChargesNote, long RoundOffP, long PayableP, long BrokerCommissionBp, long BrokerCommissionP,
        long AdvanceP, long? AdvanceAccountId, string? AdvanceAccountName, string? Remarks, string? CancelReason, long RowVersion);

    /// <summary>
    /// Has no WHERE clause; each caller appends its own filter on the kp alias. Supplier, godown
    /// and item are inner joins, while broker, season, weighment, variety, grade and advance
    /// account are left joins so a missing link gives null names.
    /// </summary>
    private const string BillSelect =
        "SELECT kp.id AS Id, kp.bill_no AS BillNo, kp.bill_date AS BillDate, kp.status AS Status, se.name AS SeasonName,\n" +
        "       kp.supplier_id AS SupplierId, sp.name AS SupplierName, sp.village AS SupplierVillage, sp.phone AS SupplierPhone,\n" +
        "       kp.broker_id AS BrokerId, br.name AS BrokerName, kp.weighment_id AS WeighmentId, w.slip_no AS SlipNo, kp.vehicle_number AS VehicleNumber,\n" +
        "       kp.godown_id AS GodownId, gd.name AS GodownName, kp.item_id AS ItemId, i.name AS ItemName, kp.variety_id AS VarietyId, v.name AS VarietyName,\n" +
        "       kp.grade_id AS GradeId, gr.name AS GradeName, kp.bags AS Bags, kp.gross_g AS GrossG, kp.bag_tare_g AS BagTareG, kp.bag_deduction_g AS BagDeductionG,\n" +
        "       kp.moisture_bp AS MoistureBp, kp.moisture_mode AS MoistureMode, kp.moisture_limit_bp AS MoistureLimitBp,\n" +
        "       kp.moisture_kg_per_qtl_g AS MoistureKgPerQtlG, kp.moisture_rate_bp AS MoistureRateBp, kp.moisture_deduction_g AS MoistureDeductionG,\n" +
        "       kp.net_g AS NetG, kp.rate_p AS RateP, kp.effective_rate_p AS EffectiveRateP, kp.amount_p AS AmountP,\n" +
        "       kp.quality_deduction_p AS QualityDeductionP, kp.hamali_p AS HamaliP, kp.transport_p AS TransportP, kp.other_charges_p AS OtherChargesP,\n" +
        "       kp.other_charges_note AS OtherChargesNote, kp.round_off_p AS RoundOffP, kp.payable_p AS PayableP,\n" +
        "       kp.broker_commission_bp AS BrokerCommissionBp, kp.broker_commission_p AS BrokerCommissionP,\n" +
        "       kp.advance_p AS AdvanceP, kp.advance_account_id AS AdvanceAccountId, ac.name AS AdvanceAccountName,\n" +
        "       kp.remarks AS Remarks, kp.cancel_reason AS CancelReason, kp.row_version AS RowVersion\n" +
        "FROM sysalor_purchases kp\n" +
        "JOIN parties sp ON sp.id = kp.supplier_id\n" +
        "LEFT JOIN parties br ON br.id = kp.broker_id\n" +
        "LEFT JOIN seasons se ON se.id = kp.season_id\n" +
        "LEFT JOIN weighments w ON w.id = kp.weighment_id\n" +
        "JOIN godowns gd ON gd.id = kp.godown_id\n" +
        "JOIN items i ON i.id = kp.item_id\n" +
        "LEFT JOIN varieties v ON v.id = kp.variety_id\n" +
        "LEFT JOIN grades gr ON gr.id = kp.grade_id\n" +
        "LEFT JOIN accounts ac ON ac.id = kp.advance_account_id";
}
