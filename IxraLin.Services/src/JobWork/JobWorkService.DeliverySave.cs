/*
 * Posts a jobwork delivery in one unit of work: it checks the input, optionally ties the delivery
 * to a weighment, takes the next number in the branch's financial-year series, and inserts a
 * header. It then writes one line and one stock-out movement for each returned bale and each loose
 * item, before setting the header's total weight and writing an audit entry. Bales leave whole
 * from the godown holding their batch's balance, while loose goods are issued from the party's
 * lots by FIFO. Each affected lot is checked for a negative balance before commit, and the saved
 * delivery is reloaded on a separate connection.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.JobWork;

public partial class JobWorkService
{
    /// <summary>Post a jobwork delivery. It sends the party's bales and loose goods back
    /// out of your godown, each line against the party, and records the delivered weight.</summary>
    public virtual async Task<JobDelivery> SaveDeliveryAsync(SessionInfo s, JobDeliveryInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        _access.EnsureTransactionsAllowed();
        if (r.BaleIds.Count == 0 && r.Loose.Count == 0)
            throw new BusinessRuleException("Add the bales or the lint / seed / waste going back to the party.");
        if (r.Loose.Any(l => l.Kg <= 0)) throw new BusinessRuleException("Quantities must be more than zero.");
        if (r.Loose.Any(l => l.Bags < 0)) throw new BusinessRuleException("Bags cannot be negative.");
        // Bale ids [5, 5] give one distinct id against a count of two, so the repeat is rejected.
        if (r.BaleIds.Distinct().Count() != r.BaleIds.Count) throw new BusinessRuleException("A bale is added twice.");
        // The key includes the variety, so one item in one godown may appear twice if the
        // varieties differ.
        if (r.Loose.GroupBy(l => (l.ItemId, l.VarietyId, l.GodownId)).Any(g => g.Count() > 1))
            throw new BusinessRuleException("The same item and godown is entered twice. Enter it once with the total.");

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var cn = uow.Connection; var tx = uow.Transaction;
        var party = await PartyNameAsync(cn, tx, s, r.PartyId);
        var vehicle = DocHelpers.Blank(r.VehicleNumber)?.ToUpperInvariant();
        // A weighment with no party passes the party check.
        if (r.WeighmentId is { } w)
        {
            var chk = await CheckWeighmentAsync(cn, tx, s, w);
            // The weighment's vehicle replaces any vehicle number typed in the input.
            vehicle = chk.Vehicle;
            if (chk.PartyId is { } wp && wp != r.PartyId)
                throw new BusinessRuleException("The weighment is for another party.");
        }

        var today = _clock.Today;
        var (fy, fyCode) = await DocHelpers.FyForAsync(cn, tx, s.CompanyId, today);
        // The series must exist before the next number is drawn from it.
        await _numbering.EnsureSeriesAsync(uow, s.BranchId, fy, DeliveryDoc, $"JD/{fyCode}/", 5);
        var no = await _numbering.NextAsync(uow, s.BranchId, fy, DeliveryDoc);
        var date = DbFormat.Date(today);
        var now = DbFormat.Utc(_clock.UtcNow);

        // The qty_g written here is replaced at the end by the summed weight of all lines.
        var id = await cn.ExecuteScalarAsync<long>(
            @"INSERT INTO jobwork_deliveries (branch_id, fy_id, delivery_no, delivery_date, party_id, weighment_id, vehicle_number, qty_g, bale_count, remarks, created_by, created_at_utc)
VALUES (@b, @fyId, @no, @date, @PartyId, @WeighmentId, @vehicle, 1, @bales, @remarks, @user, @now) RETURNING id",
            new { b = s.BranchId, fyId = fy, no, date, r.PartyId, r.WeighmentId,
                vehicle, bales = r.BaleIds.Count, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);

        // ---- the party's bales go back as they are ----
        long totalG = 0; int line = 0;
        var affLots = new List<long>();
        foreach (var baleId in r.BaleIds)
        {
            var bale = await cn.QuerySingleOrDefaultAsync<(long Batch, string No, long ItemId, long? VarietyId, string Status,
                string OwnerKind, long? OwnerPartyId)>(
                @"SELECT bl.batch_id, bl.bale_no, bl.item_id, bl.variety_id, bl.status, b.owner_kind, b.owner_party_id
FROM bales bl JOIN stock_batches b ON b.id = bl.batch_id WHERE bl.id = @baleId AND bl.branch_id = @br", new { baleId, br = s.BranchId }, tx);
            // A missing bale and a bale not in POSTED status give the same message.
            if (bale == default || bale.Status != "POSTED")
                throw new BusinessRuleException("Bale not found.");
            if (bale.OwnerKind != "JOBWORK" || bale.OwnerPartyId != r.PartyId)
                throw new BusinessRuleException($"Bale {bale.No} does not belong to this party.");
            // The bale's weight is its batch's positive balance in the godown that holds it. For
            // example, 170,000 g in with nothing out gives bal 170,000, and that whole amount is
            // issued.
            var loc = await cn.QuerySingleOrDefaultAsync<(long GodownId, long Bal)>(
                "SELECT godown_id, SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements WHERE batch_id = @BatchId GROUP BY godown_id HAVING bal > 0", new { BatchId = bale.Batch }, tx);
            if (loc == default) throw new BusinessRuleException($"Bale {bale.No} is not in stock.");
            await cn.ExecuteAsync(
                @"INSERT INTO jobwork_delivery_lines (delivery_id, line_no, item_id, variety_id, godown_id, bale_id, bags, qty_g) VALUES (@id, @line, @ItemId, @VarietyId, @GodownId, @baleId, 1, @G)",
                new { id, line = ++line, bale.ItemId, bale.VarietyId, loc.GodownId, baleId, G = loc.Bal }, tx);
            // Each bale goes out as one bag carrying its full balance, so its batch is emptied in
            // that godown.
            await JobWorkService.OutAsync(cn, tx, s.BranchId, fy, date, loc.GodownId, bale.ItemId, bale.VarietyId, bale.Batch, loc.Bal,
                1, DeliveryDoc, id, no, s.UserId, now);
            totalG += loc.Bal;
            affLots.Add(bale.Batch);
        }

        // ---- loose goods (lint / seed / waste, uncounted) — out by party FIFO ----
        foreach (var l in r.Loose)
        {
            await DocHelpers.CheckRefAsync(cn, tx, "items", l.ItemId, s, "Item");
            await DocHelpers.CheckRefAsync(cn, tx, "godowns", l.GodownId, s, "Godown");
            // Loose quantities arrive in kilograms and are stored and issued in grams, like the
            // bale balances.
            var g = Weight.FromKg(l.Kg).Grams;
            await cn.ExecuteAsync(
                @"INSERT INTO jobwork_delivery_lines (delivery_id, line_no, item_id, variety_id, godown_id, bags, qty_g) VALUES (@id, @line, @ItemId, @VarietyId, @GodownId, @Bags, @g)",
                new { id, line = ++line, l.ItemId, l.VarietyId, l.GodownId, l.Bags, g }, tx);
            // Lots drawn by the FIFO issue are also checked for negative balance at the end.
            affLots.AddRange(await JobWorkService.IssuePartyFifoAsync(cn, tx, s.BranchId, fy, date, l.GodownId,
                l.ItemId, l.VarietyId, r.PartyId, g, l.Bags, DeliveryDoc, id, no,
                s.UserId, now));
            // One bale of 170,000 g plus a loose line of 250 kg gives a total of 420,000 g.
            totalG += g;
        }
        await cn.ExecuteAsync("UPDATE jobwork_deliveries SET qty_g = @total WHERE id = @id", new { total = totalG, id }, tx);
        // This runs after every issue, so a lot drawn by both a bale line and a loose line is
        // judged on its final balance before commit.
        await DocHelpers.EnsureLotsNotNegativeAsync(cn, tx, affLots);

        await _audit.WriteAsync(uow, s.UserId, "jobwork_deliveries", id, "INSERT", null, new { no, input = r });
        await uow.CommitAsync();

        // The unit of work is committed by now, so the delivery is read on a new connection with
        // no transaction.
        await using var readConn = await _db.OpenAsync();
        return await JobWorkService.LoadDeliveryAsync(readConn, null, id);
    }
}
