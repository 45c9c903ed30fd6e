/*
 * Saves an agency bill for ginning and pressing work done on an agency's material, with all writes
 * in one unit of work. It validates the request, then checks that each selected ginning batch and
 * bale pressing is in the session's branch, posted, owned by this agency and not yet on a bill. It
 * then computes the totals, numbers the bill for the financial year, and inserts the bill and its
 * work links. If seed is bought on the bill, the seed moves from the agency's lots into a new OWN
 * lot. The bill is posted to accounts and audited before the commit, and is then read back on a
 * fresh connection.
 */
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Dapper;
using Microsoft.Data.Sqlite;
using System.Data;

namespace IxraLin.Services.Agency;

public partial class AgencyService
{
    /// <summary>
    /// Any rule failure throws BusinessRuleException before the commit, so no partial bill is
    /// committed. The caller needs CreatePermission, and transactions must be allowed.
    /// </summary>
    public virtual async Task<AgencyBill> SaveBillAsync(SessionInfo s, AgencyBillInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        guard.EnsureTransactionsAllowed();
        CheckBill(r);
        // A bill that has only a deduction still counts as empty. It needs work, other charges or
        // seed.
        if (r.GinningBatchIds.Count == 0 && r.PressingIds.Count == 0 && r.OtherCharges == 0 && r.SeedKg == 0)
            throw new BusinessRuleException("Select the ginning batches / pressings to bill, or enter other charges.");
        // This catches an id that is picked twice, such as batches [5, 5], where Distinct gives 1
        // against a count of 2. The billed checks below run before any work row is written, so
        // they would not catch a repeat within the same request.
        if (r.GinningBatchIds.Distinct().Count() != r.GinningBatchIds.Count || r.PressingIds.Distinct().Count() != r.PressingIds.Count)
            throw new BusinessRuleException("A batch or pressing is selected twice.");

        await using var uow = await UnitOfWork.BeginAsync(db);
        var name = await AgencyNameAsync(uow.Connection, uow.Transaction, s, r.AgencyId);
        // The party is also passed to InterStateAsync below, which decides the inter-state flag.
        var party = await BillingPartyAsync(uow.Connection, uow.Transaction, r.AgencyId)
                    ?? throw new BusinessRuleException($"Choose the billing party of {name} first (Masters → Agencies → Billing party). Its ledger and GSTIN are used on the bill.");

        foreach (var gid in r.GinningBatchIds)
        {
            // If no row exists, the default tuple has BranchId 0 and a null Status. That fails the
            // check below, so a missing batch gets the same "not found" message as a batch from
            // another branch or one that is not posted. Billed counts the existing
            // agency_bill_work rows for the batch.
            var batch = await uow.Connection.QuerySingleOrDefaultAsync<(long BranchId, string No, string Status, string OwnerKind, long? AgencyId, long Billed)>(
                "SELECT branch_id, batch_no, status, owner_kind, agency_id, (SELECT COUNT(*) FROM agency_bill_work WHERE ginning_batch_id = @gid) FROM ginning_batches WHERE id = @gid",
                new { gid }, uow.Transaction);
            if (batch.BranchId != s.BranchId || batch.Status != "POSTED")
                throw new BusinessRuleException("Ginning batch not found.");
            // AgencyId is nullable, so a null agency never equals r.AgencyId and that batch is
            // rejected.
            if (batch.OwnerKind != "AGENCY" || batch.AgencyId != r.AgencyId)
                throw new BusinessRuleException($"Ginning batch {batch.No} is not {name}'s sysalor.");
            if (batch.Billed > 0)
                throw new BusinessRuleException($"Ginning batch {batch.No} is already billed.");
        }
        foreach (var pid in r.PressingIds)
        {
            // This follows the same checks as the ginning loop, and a missing row also ends in
            // "not found".
            var pressing = await uow.Connection.QuerySingleOrDefaultAsync<(long BranchId, string No, string Status, string OwnerKind, long? AgencyId, long Billed)>(
                "SELECT branch_id, press_no, status, owner_kind, agency_id, (SELECT COUNT(*) FROM agency_bill_work WHERE pressing_id = @pid) FROM bale_pressings WHERE id = @pid",
                new { pid }, uow.Transaction);
            if (pressing.BranchId != s.BranchId || pressing.Status != "POSTED")
                throw new BusinessRuleException("Bale pressing not found.");
            if (pressing.OwnerKind != "AGENCY" || pressing.AgencyId != r.AgencyId)
                throw new BusinessRuleException($"Pressing {pressing.No} is not {name}'s lint.");
            if (pressing.Billed > 0)
                throw new BusinessRuleException($"Pressing {pressing.No} is already billed.");
        }

        // The totals come from the selected work. Bales is cast to int for Calc.
        var (sysalorG, lintG, bales) = await WorkTotalsAsync(uow.Connection, uow.Transaction, s.BranchId, r);
        // Calc gets the inter-state flag and returns it as calc.InterState, which is stored as 1
        // or 0 beside the CGST, SGST and IGST amounts.
        var calc = Calc(r, sysalorG, lintG, (int)bales, await InterStateAsync(uow.Connection, uow.Transaction, s.CompanyId, party));
        var today = clock.Today;
        // The financial year is chosen from today's date, and its label forms the number prefix
        // "CB/{fyLabel}/".
        var (fyId, fyLabel) = await DocHelpers.FyForAsync(uow.Connection, uow.Transaction, s.CompanyId, today);
        // The series must exist before NextAsync draws from it. Both calls run inside this unit of
        // work.
        await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, BillDoc, $"CB/{fyLabel}/");
        var no = await numbering.NextAsync(uow, s.BranchId, fyId, BillDoc);
        var date = DbFormat.Date(today);
        var now = DbFormat.Utc(clock.UtcNow);

        // Columns ending in _p hold paise and those ending in _g hold grams. Rupee rates go
        // through Money.FromRupees, and the GST percent becomes basis points, so 18% is stored as
        // 1800.
        var billId = await uow.Connection.ExecuteScalarAsync<long>(
            "INSERT INTO agency_bills (branch_id, fy_id, bill_no, bill_date, agency_id, party_id, sysalor_g, lint_g, bale_count, ginning_rate_p, pressing_rate_p,\n    ginning_p, pressing_p, other_p, other_note, taxable_p, gst_bp, inter_state, cgst_p, sgst_p, igst_p, deduction_p, deduction_note,\n    seed_g, seed_rate_p, seed_p, round_off_p, net_p, remarks, created_by, created_at_utc)\nVALUES (@b, @fyId, @no, @date, @AgencyId, @partyId, @SysalorG, @LintG, @Bales, @ginRate, @pressRate, @GinningP, @PressingP, @OtherP, @note, @TaxableP,\n    @gstBp, @inter, @CgstP, @SgstP, @IgstP, @DeductionP, @dedNote, @SeedG, @seedRate, @SeedP, @RoundOffP, @NetP, @remarks, @user, @now) RETURNING id",
            new { b = s.BranchId, fyId, no, date, r.AgencyId, partyId = party,
                  calc.SysalorG, calc.LintG, calc.Bales, ginRate = Money.FromRupees(r.GinningRatePerQtl).Paise, pressRate = Money.FromRupees(r.PressingRatePerBale).Paise,
                  calc.GinningP, calc.PressingP, calc.OtherP, note = DocHelpers.Blank(r.OtherNote), calc.TaxableP,
                  gstBp = BasisPoints.FromPercent(r.GstPercent).Value, inter = calc.InterState ? 1 : 0, calc.CgstP, calc.SgstP, calc.IgstP, calc.DeductionP, dedNote = DocHelpers.Blank(r.DeductionNote),
                  calc.SeedG, seedRate = Money.FromRupees(r.SeedRatePerQtl).Paise, calc.SeedP, calc.RoundOffP, calc.NetP, remarks = DocHelpers.Blank(r.Remarks),
                  user = s.UserId, now }, uow.Transaction);

        // These link rows are what the Billed subqueries count, so the linked batches and
        // pressings are refused on any later bill.
        foreach (var gid in r.GinningBatchIds)
            await uow.Connection.ExecuteAsync("INSERT INTO agency_bill_work (bill_id, ginning_batch_id) VALUES (@id, @gid)", new { id = billId, gid }, uow.Transaction);
        foreach (var pid in r.PressingIds)
            await uow.Connection.ExecuteAsync("INSERT INTO agency_bill_work (bill_id, pressing_id) VALUES (@id, @pid)", new { id = billId, pid }, uow.Transaction);

        // The cotton seed bought on the bill leaves the agency's lots FIFO and
        // enters our stock as one OWN lot, valued at the seed rate and split by
        // weight across the godowns it was taken from.
        if (calc.SeedG > 0)
        {
            // The seed item is the lowest item_id in the COTTON_SEED category whose agency lots in
            // this branch still have a positive net balance. Only that single item is used.
            var seedItem = await uow.Connection.ExecuteScalarAsync<long?>(
                "SELECT m.item_id FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN items i ON i.id = m.item_id\nWHERE m.branch_id = @b AND i.category = 'COTTON_SEED' AND b.owner_kind = 'AGENCY' AND b.agency_id = @AgencyId\nGROUP BY m.item_id HAVING SUM(m.qty_in_g - m.qty_out_g) > 0 ORDER BY m.item_id LIMIT 1",
                new { b = s.BranchId, r.AgencyId }, uow.Transaction);
            if (seedItem is null)
                throw new BusinessRuleException($"{name} has no cotton seed in stock.");
            // The new lot is named after the bill number with "/SEED" and records this bill as its
            // origin. Its id is then stored on the bill as seed_batch_id.
            var ownSeedLot = await uow.Connection.ExecuteScalarAsync<long>(
                "INSERT INTO stock_batches (branch_id, batch_no, item_id, origin_doc_type, origin_doc_id, owner_kind, created_at_utc) VALUES (@b, @lot, @seedItem, @doc, @id, 'OWN', @now) RETURNING id",
                new { b = s.BranchId, lot = $"{no}/SEED", seedItem = seedItem.Value, doc = BillDoc, id = billId, now }, uow.Transaction);
            await uow.Connection.ExecuteAsync("UPDATE agency_bills SET seed_batch_id = @own WHERE id = @id", new { own = ownSeedLot, id = billId }, uow.Transaction);
            var takes = new List<(long AgencyLot, long GodownId, long Grams)>();
            // The callback collects each FIFO take as an agency lot, a godown and grams, so the
            // inward side can mirror exactly what left.
            await IssueAgencyFifoAsync(uow.Connection, uow.Transaction, s.BranchId, fyId, date, null, seedItem.Value, null, r.AgencyId, calc.SeedG, 0, BillDoc, billId, no, s.UserId, now,
                (agencyLot, godownId, grams) => { takes.Add((agencyLot, godownId, grams)); return Task.CompletedTask; },
                true);
            // Takes are pooled per godown. For example, 300 kg from godown 1 (across two lots) and
            // 200 kg from godown 2 give two pool entries, and a SeedP of 100000 paise is split by
            // weight in a 3:2 ratio.
            var pool = takes.GroupBy(t => t.GodownId).Select(gr => (GodownId: gr.Key, G: gr.Sum(t => t.Grams))).ToList();
            var parts = DocHelpers.SplitByWeight(calc.SeedP, pool.Select(p => p.G).ToList());
            // parts[i] lines up with pool[i], giving one inward movement per godown into the OWN
            // lot.
            for (var i = 0; i < pool.Count; i++)
                await uow.Connection.ExecuteAsync(
                    "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, batch_id, qty_in_g, value_p, doc_type, doc_id, doc_no, created_by, created_at_utc)\nVALUES (@b, @fyId, @date, @godown, @seedItem, @own, @g, @value, @doc, @id, @no, @user, @now)",
                    new { b = s.BranchId, fyId, date, godown = pool[i].GodownId, seedItem = seedItem.Value, own = ownSeedLot, g = pool[i].G, value = parts[i], doc = BillDoc, id = billId, no, user = s.UserId, now }, uow.Transaction);
            // Each agency lot the seed came from gets one lineage row with the total grams taken
            // from it.
            foreach (var gr in takes.GroupBy(t => t.AgencyLot))
                await uow.Connection.ExecuteAsync("INSERT INTO batch_lineage (child_batch_id, parent_batch_id, parent_qty_g) VALUES (@own, @parent, @g)", new { own = ownSeedLot, parent = gr.Key, g = gr.Sum(t => t.Grams) }, uow.Transaction);
            // This runs after every take is written, so it checks each source lot's final balance.
            await DocHelpers.EnsureLotsNotNegativeAsync(uow.Connection, uow.Transaction, takes.Select(t => t.AgencyLot));
        }

        // Posting runs in the same transaction, after the bill and any seed rows exist, since it
        // is given only the bill id.
        await Accounts.Posting.PostAgencyBillAsync(uow.Connection, uow.Transaction, billId, s.UserId, now);

        // The audit row stores the bill number and the whole input request.
        await audit.WriteAsync(uow, s.UserId, "agency_bills", billId, "INSERT", newValues: new { no, r });
        await uow.CommitAsync();

        // The unit of work is committed by this point, so the saved bill is loaded on a separate
        // connection with no transaction.
        await using var verify = await db.OpenAsync();
        return await LoadBillAsync(verify, null, billId);
    }
}
