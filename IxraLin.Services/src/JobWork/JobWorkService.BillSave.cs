/*
 * Validates and posts a job-work bill inside one unit of work. It checks the party's selected
 * ginning batches and pressings, totals their input grams and bale counts, computes the charges,
 * then numbers and inserts the bill and links the billed work to it. When seed is bought, it
 * issues that seed from the party's lots, collecting each take through a callback. It then books
 * the same quantity into a new own lot per godown, with its value split by weight, and records
 * lineage to each source lot. Posting and audit run before the commit, and the saved bill is then
 * reloaded on a fresh connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;
using static IxraLin.Services.Core.DocHelpers;

namespace IxraLin.Services.JobWork;

/// <summary>
/// Job-work bills: charge a party for ginning/pressing done on THEIR sysalor.
/// Cotton seed bought from the party moves from their stock into a company-owned (OWN) lot.
/// </summary>
public partial class JobWorkService : IModuleService
{
    /// <summary>Creates and posts a job-work bill for the party's selected ginning batches and pressings;
    /// seed bought is taken FIFO from the party's lots into a new own lot.</summary>
    public virtual async Task<JobBill> SaveBillAsync(SessionInfo session, JobBillInput input)
    {
        DocHelpers.Require(session, CreatePermission);
        gate.EnsureTransactionsAllowed();
        CheckBill(input);
        // Any one of work, other charges or seed is enough to make a bill, so a seed-only purchase
        // with no batches or pressings is accepted.
        if (input.GinningBatchIds.Count == 0 && input.PressingIds.Count == 0 && input.OtherCharges == 0 && input.SeedKg == 0)
            throw new BusinessRuleException("Select the ginning batches / pressings to bill, or enter other charges.");
        // Without this check a repeated id would pass the already-billed test, because link rows
        // are only inserted later. It would then be counted twice in the totals and linked twice.
        if (input.GinningBatchIds.Distinct().Count() != input.GinningBatchIds.Count ||
            input.PressingIds.Distinct().Count() != input.PressingIds.Count)
            throw new BusinessRuleException("A batch or pressing is selected twice.");

        // Every statement below passes tx, so the bill, its links, the seed movements, the posting
        // and the audit row are all committed together at CommitAsync.
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var conn = uow.Connection;
        var tx = uow.Transaction;
        var partyName = await PartyNameAsync(conn, tx, session, input.PartyId);
        // Sysalor is tracked in grams. It is the sum of input_g over the selected batches.
        long sysalorG = 0;
        long bales = 0;
        foreach (var gid in input.GinningBatchIds)
        {
            // The subquery counts existing bill links for this batch, so any value above zero
            // means another bill already covers it.
            var g = await conn.QuerySingleOrDefaultAsync<(long Branch, string? No, string? Status, string? Owner, long? Party, long Input, long Billed)>(
                "SELECT branch_id, batch_no, status, owner_kind, owner_party_id, input_g, (SELECT COUNT(*) FROM jobwork_bill_work WHERE ginning_batch_id = @gid) FROM ginning_batches WHERE id = @gid",
                new { gid }, tx);
            // A missing row comes back as the default tuple and fails here. Batches from another
            // branch or not POSTED get the same "not found" message.
            if (g == default || g.Branch != session.BranchId || g.Status != "POSTED")
                throw new BusinessRuleException("Ginning batch not found.");
            if (g.Owner != "JOBWORK" || g.Party != input.PartyId)
                throw new BusinessRuleException($"Ginning batch {g.No} is not {partyName}'s job work.");
            if (g.Billed > 0)
                throw new BusinessRuleException($"Ginning batch {g.No} is already billed.");
            // For example, batches with input_g 1,250,000 and 750,000 give sysalorG 2,000,000.
            sysalorG += g.Input;
        }
        foreach (var pid in input.PressingIds)
        {
            // The pressing checks follow the same rules as the batch checks, with bale_count
            // summed instead of grams.
            var p = await conn.QuerySingleOrDefaultAsync<(long Branch, string? No, string? Status, string? Owner, long? Party, long Bales, long Billed)>(
                "SELECT branch_id, press_no, status, owner_kind, owner_party_id, bale_count, (SELECT COUNT(*) FROM jobwork_bill_work WHERE pressing_id = @pid) FROM bale_pressings WHERE id = @pid",
                new { pid }, tx);
            if (p == default || p.Branch != session.BranchId || p.Status != "POSTED")
                throw new BusinessRuleException("Bale pressing not found.");
            if (p.Owner != "JOBWORK" || p.Party != input.PartyId)
                throw new BusinessRuleException($"Pressing {p.No} is not {partyName}'s job work.");
            if (p.Billed > 0)
                throw new BusinessRuleException($"Pressing {p.No} is already billed.");
            bales += p.Bales;
        }

        var inter = await InterStateAsync(conn, tx, session.CompanyId, input.PartyId);
        // Calc gets the gathered totals and the inter-state flag. Its results fill the bill's
        // amount columns, while the entered rates are stored separately as paise and the GST
        // percent as basis points.
        var calc = Calc(input, sysalorG, (int)bales, inter);
        var today = _clock.Today;
        var (fyId, fyCode) = await FyForAsync(conn, tx, session.CompanyId, today);
        // The series is keyed by branch, financial year and document type, so it must exist, with
        // prefix "JB/" plus the year code and width 5, before a number is drawn.
        await _numbering.EnsureSeriesAsync(uow, session.BranchId, fyId, BillDoc, "JB/" + fyCode + "/", 5);
        var no = await _numbering.NextAsync(uow, session.BranchId, fyId, BillDoc);
        var date = DbFormat.Date(today);
        var now = DbFormat.Utc(_clock.UtcNow);

        // RETURNING id gives the new bill id. That id is used for the work links, the seed lot's
        // origin, the movements, posting and audit.
        var id = await conn.ExecuteScalarAsync<long>(
            """
            INSERT INTO jobwork_bills (branch_id, fy_id, bill_no, bill_date, party_id, sysalor_g, bale_count, ginning_rate_p, pressing_rate_p, ginning_p, pressing_p,
                other_p, other_note, taxable_p, gst_bp, inter_state, cgst_p, sgst_p, igst_p, seed_g, seed_rate_p, seed_p, round_off_p, net_p, remarks,
                created_by, created_at_utc)
            VALUES (@b, @fyId, @no, @date, @PartyId, @SysalorG, @Bales, @ginRate, @pressRate, @GinningP, @PressingP, @OtherP, @note, @TaxableP, @gstBp, @inter,
                @CgstP, @SgstP, @IgstP, @SeedG, @seedRate, @SeedP, @RoundOffP, @NetP, @remarks, @user, @now) RETURNING id
            """,
            new
            {
                b = session.BranchId,
                fyId,
                no,
                date,
                input.PartyId,
                SysalorG = calc.SysalorG,
                Bales = calc.Bales,
                ginRate = Money.FromRupees(input.GinningRatePerQtl).Paise,
                pressRate = Money.FromRupees(input.PressingRatePerBale).Paise,
                GinningP = calc.GinningP,
                PressingP = calc.PressingP,
                OtherP = calc.OtherP,
                note = Blank(input.OtherNote),
                TaxableP = calc.TaxableP,
                gstBp = BasisPoints.FromPercent(input.GstPercent).Value,
                inter = calc.InterState ? 1 : 0,
                CgstP = calc.CgstP,
                SgstP = calc.SgstP,
                IgstP = calc.IgstP,
                SeedG = calc.SeedG,
                seedRate = Money.FromRupees(input.SeedRatePerQtl).Paise,
                SeedP = calc.SeedP,
                RoundOffP = calc.RoundOffP,
                NetP = calc.NetP,
                remarks = Blank(input.Remarks),
                user = session.UserId,
                now
            }, tx);

        // These link rows are what the Billed subqueries count, so once committed the same work is
        // refused on any later bill.
        foreach (var gid in input.GinningBatchIds)
            await conn.ExecuteAsync("INSERT INTO jobwork_bill_work (bill_id, ginning_batch_id) VALUES (@id, @gid)", new { id, gid }, tx);
        foreach (var pid in input.PressingIds)
            await conn.ExecuteAsync("INSERT INTO jobwork_bill_work (bill_id, pressing_id) VALUES (@id, @pid)", new { id, pid }, tx);

        if (calc.SeedG > 0)
        {
            // Picks the lowest item_id among the cotton-seed items whose job-work lots for this
            // party in this branch still have a positive net balance. Only that one item is
            // issued.
            var seedItem = await conn.ExecuteScalarAsync<long?>(
                @"SELECT m.item_id FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id JOIN items i ON i.id = m.item_id
WHERE m.branch_id = @b AND i.category = 'COTTON_SEED' AND b.owner_kind = 'JOBWORK' AND b.owner_party_id = @PartyId
GROUP BY m.item_id HAVING SUM(m.qty_in_g - m.qty_out_g) > 0 ORDER BY m.item_id LIMIT 1",
                new { b = session.BranchId, input.PartyId }, tx);
            if (seedItem == null) throw new BusinessRuleException($"{partyName} has no cotton seed in stock.");
            // The own lot is named from the bill number plus "/SEED" and records the bill as its
            // origin document.
            var ownLot = await conn.ExecuteScalarAsync<long>(
                "INSERT INTO stock_batches (branch_id, batch_no, item_id, origin_doc_type, origin_doc_id, owner_kind, created_at_utc) VALUES (@b, @lot, @seedItem, @doc, @id, 'OWN', @now) RETURNING id",
                new { b = session.BranchId, lot = no + "/SEED", seedItem = seedItem.Value, doc = BillDoc, id, now }, tx);
            await conn.ExecuteAsync("UPDATE jobwork_bills SET seed_batch_id = @own WHERE id = @id", new { own = ownLot, id }, tx);
            var takes = new List<(long Lot, long Godown, long Qty)>();
            // Each take the issue reports, as lot, godown and quantity, is appended to takes. That
            // list alone drives the inflow, lineage and negative-stock check that follow.
            await IssuePartyFifoAsync(conn, tx, session.BranchId, fyId, date, null, seedItem.Value, null,
                input.PartyId, calc.SeedG, 0, BillDoc, id, no, session.UserId, now,
                (lot, godown, qty) => { takes.Add((lot, godown, qty)); return Task.CompletedTask; }, true);
            // Grouping by godown puts the seed back into the godowns it left. For example, takes
            // of lot A godown 1 300,000, lot B godown 1 200,000 and lot C godown 2 500,000 give
            // two 500,000 g inflows.
            var byGodown = takes.GroupBy(t => t.Godown).Select(gr => (gr.Key, V: gr.Sum(t => t.Qty))).ToList();
            // SeedP is divided across the godown groups using their quantities as weights. The
            // result is indexed in the same order as byGodown, which the loop relies on.
            var apportion = DocHelpers.SplitByWeight(calc.SeedP, byGodown.Select(p => p.V).ToList());
            for (var i = 0; i < byGodown.Count; i++)
                await conn.ExecuteAsync(
                    """
                    INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, batch_id, qty_in_g, value_p, doc_type, doc_id, doc_no, created_by, created_at_utc)
                    VALUES (@b, @fyId, @date, @godown, @seedItem, @own, @g, @value, @doc, @id, @no, @user, @now)
                    """,
                    new { b = session.BranchId, fyId, date, godown = byGodown[i].Key, seedItem = seedItem.Value, own = ownLot, g = byGodown[i].V, value = apportion[i], doc = BillDoc, id, no, user = session.UserId, now }, tx);
            // One lineage row per source lot, with its total quantity; in the example above that
            // is three rows.
            foreach (var gr in takes.GroupBy(t => t.Lot))
                await conn.ExecuteAsync("INSERT INTO batch_lineage (child_batch_id, parent_batch_id, parent_qty_g) VALUES (@own, @parent, @g)",
                    new { own = ownLot, parent = gr.Key, g = gr.Sum(t => t.Qty) }, tx);
            // The source lots are checked after all issues, so an overdrawn party lot fails the
            // whole transaction.
            await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, takes.Select(t => t.Lot));
        }

        // Posting runs only after the bill row, links and stock movements exist within the
        // transaction.
        await Posting.PostJobWorkBillAsync(conn, tx, id, session.UserId, now);
        await _audit.WriteAsync(uow, session.UserId, "jobwork_bills", id, "INSERT", null, new { no, input });
        await uow.CommitAsync();

        // The bill is reloaded without the unit of work's transaction, after commit, so the
        // returned JobBill is read from the saved rows.
        await using var conn2 = await _db.OpenAsync();
        return await LoadBillAsync(conn2, null, id);
    }
}
