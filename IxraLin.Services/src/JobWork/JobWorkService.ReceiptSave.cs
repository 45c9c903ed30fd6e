/*
 * Records a job-work inward of sysalor from a party in one transaction, writing the receipt, the
 * stock lot owned by that party, and an inward stock movement into the godown. Permission,
 * transaction lock, weight, bags, moisture, references and the item's SYSALOR category are all
 * checked before anything is written. A new receipt takes the next number in the branch's
 * financial-year series, the matching active season, and a new stock_batches row whose id is
 * written back onto the receipt. An edit checks the stored row and its version, rewrites the
 * receipt and lot, and clears the old movements. Both paths then insert the movement, commit, and
 * return the receipt read back on a fresh connection.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.JobWork;

/// <summary>
/// Sysalor received from a party for job work: an inward that opens a stock lot owned by the party.
/// </summary>
public partial class JobWorkService
{
    public virtual async Task<JobReceipt> SaveReceiptAsync(SessionInfo s, JobReceiptInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        guard.EnsureTransactionsAllowed();
        if (r.Kg <= 0) throw new BusinessRuleException("Enter the sysalor weight in kg.");
        if (r.Bags < 0) throw new BusinessRuleException("Bags cannot be negative.");
        // A null moisture passes this check; the range 0 to 50 is inclusive at both ends.
        if (r.MoisturePercent is < 0 or > 50) throw new BusinessRuleException("Moisture must be between 0 and 50 %.");

        await using var uow = await UnitOfWork.BeginAsync(_db);
        var conn = uow.Connection;
        var tx = uow.Transaction;
        await PartyNameAsync(conn, tx, s, r.PartyId);

        await DocHelpers.CheckRefAsync(conn, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(conn, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(conn, tx, "varieties", r.VarietyId, s, "Variety");
        var category = await conn.ExecuteScalarAsync<string>("SELECT category FROM items WHERE id = @ItemId", new { r.ItemId }, tx);
        // A null category also fails this comparison, so the item must be stored with exactly
        // SYSALOR.
        if (category != "SYSALOR")
            throw new BusinessRuleException("Job work receipts are for sysalor. Choose a sysalor item.");

        string? vehicle = DocHelpers.Blank(r.VehicleNumber)?.ToUpperInvariant();
        // When a weighment is linked, its vehicle replaces the typed vehicle number, and a
        // weighment with no party is accepted for any party.
        if (r.WeighmentId is { } wid)
        {
            var (wveh, wparty) = await CheckWeighmentAsync(conn, tx, s, wid, true, r.Id);
            vehicle = wveh;
            if (wparty is { } wp && wp != r.PartyId)
                throw new BusinessRuleException("The weighment is for another party.");
        }

        var qty = Weight.FromKg(r.Kg);
        // Moisture is kept as integer basis points, so 12.5 % is stored as 1250; a missing value
        // stays null in both the receipt and the lot.
        var moisture = r.MoisturePercent is { } p ? BasisPoints.FromPercent(p).Value : (int?)null;
        var now = DbFormat.Utc(_clock.UtcNow);

        long id, fyId, batchId;
        string no, date;
        if (r.Id == 0)
        {
            // New receipts are numbered and dated from today's clock date, while edits keep the
            // number and date they were first saved with.
            var today = _clock.Today;
            (fyId, var fyCode) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
            // The series is created on demand so the NextAsync call below has a series to draw
            // from.
            await _numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, ReceiptDoc, $"JR/{fyCode}/", 5);
            no = await _numbering.NextAsync(uow, s.BranchId, fyId, ReceiptDoc);
            date = DbFormat.Date(today);
            // Picks the latest-starting active season whose range covers today; if none matches,
            // season_id is stored as null.
            long? seasonId = await conn.ExecuteScalarAsync<long?>(
                "SELECT id FROM seasons WHERE company_id = @cid AND is_active = 1 AND @date BETWEEN from_date AND to_date ORDER BY from_date DESC LIMIT 1",
                new { cid = s.CompanyId, date }, tx);
            id = await conn.ExecuteScalarAsync<long>(@"INSERT INTO jobwork_receipts (branch_id, fy_id, season_id, receipt_no, receipt_date, party_id, weighment_id, vehicle_number, godown_id, item_id,
    variety_id, bags, qty_g, moisture_bp, remarks, created_by, created_at_utc)
VALUES (@b, @fyId, @season, @no, @date, @PartyId, @WeighmentId, @vehicle, @GodownId, @ItemId, @VarietyId, @Bags, @g, @moisture, @remarks, @user, @now)
RETURNING id", new { b = s.BranchId, fyId, season = seasonId, no, date, r.PartyId, r.WeighmentId, vehicle, r.GodownId, r.ItemId, r.VarietyId, r.Bags, g = qty.Grams, moisture,
                remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);
            // The lot reuses the receipt number as its batch number and is marked as owned by the
            // party under JOBWORK.
            batchId = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, owner_kind, owner_party_id, season_id, moisture_bp, created_at_utc)
VALUES (@b, @no, @ItemId, @VarietyId, @doc, @id, 'JOBWORK', @PartyId, @season, @moisture, @now) RETURNING id",
                new { b = s.BranchId, no, r.ItemId, r.VarietyId, doc = ReceiptDoc, id, r.PartyId, season = seasonId, moisture, now }, tx);
            // The receipt is inserted first so its id can be the lot's origin_doc_id, then the lot
            // id is written back to the receipt.
            await conn.ExecuteAsync("UPDATE jobwork_receipts SET batch_id = @batchId WHERE id = @id", new { batchId, id }, tx);
            await _audit.WriteAsync(uow, s.UserId, "jobwork_receipts", id, "INSERT", null, new { no, r }, null);
        }
        else
        {
            var row = await conn.QuerySingleOrDefaultAsync<(string? Status, long FyId, string? No, string? Date, long Row, long BranchId, long BatchId)>(
                "SELECT status, fy_id, receipt_no, receipt_date, row_version, branch_id, batch_id FROM jobwork_receipts WHERE id = @Id", new { r.Id }, tx);
            // A missing row comes back as default; a receipt of another branch is reported the
            // same way as a missing one.
            if (row == default || row.BranchId != s.BranchId) throw new BusinessRuleException("Job work receipt not found.");
            if (row.Status != "POSTED") throw new BusinessRuleException("A cancelled receipt cannot be edited.");
            // Optimistic concurrency: the caller's RowVersion must match, and the update below
            // bumps row_version so a second stale save fails here.
            if (row.Row != r.RowVersion) throw new BusinessRuleException("This receipt was changed by someone else. Please reload and try again.");
            id = r.Id; fyId = row.FyId;
            no = row.No!;
            date = row.Date!;
            batchId = row.BatchId;
            await EnsureLotUnusedAsync(conn, tx, batchId, ReceiptDoc, id);
            // The receipt is read before it is changed so the audit entry holds the old values.
            var before = await LoadReceiptAsync(conn, tx, id);
            await conn.ExecuteAsync(
                @"UPDATE jobwork_receipts SET party_id = @PartyId, weighment_id = @WeighmentId, vehicle_number = @vehicle, godown_id = @GodownId, item_id = @ItemId,
    variety_id = @VarietyId, bags = @Bags, qty_g = @g, moisture_bp = @moisture, remarks = @remarks, modified_by = @user, modified_at_utc = @now,
    row_version = row_version + 1 WHERE id = @id",
                new { r.PartyId, r.WeighmentId, vehicle, r.GodownId, r.ItemId, r.VarietyId, r.Bags, g = qty.Grams, moisture, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now, id }, tx);
            await conn.ExecuteAsync("UPDATE stock_batches SET item_id = @ItemId, variety_id = @VarietyId, owner_party_id = @PartyId, moisture_bp = @moisture WHERE id = @batchId",
                new { r.ItemId, r.VarietyId, r.PartyId, moisture, batchId }, tx);
            // The old movements are removed because the shared insert below writes a fresh one;
            // without this an edit would count the stock twice.
            await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id", new { doc = ReceiptDoc, id }, tx);
            await _audit.WriteAsync(uow, s.UserId, "jobwork_receipts", id, "UPDATE", before, r, null);
        }

        // The inward movement carries a zero value and the receipt's own date, number and lot.
        await conn.ExecuteAsync(
            @"INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
    doc_type, doc_id, doc_no, created_by, created_at_utc)
VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @batchId, @g, @Bags, 0, @doc, @id, @no, @user, @now)",
            new { b = s.BranchId, fyId, date, r.GodownId, r.ItemId, r.VarietyId, batchId, g = qty.Grams, r.Bags, doc = ReceiptDoc, id, no, user = s.UserId, now }, tx);
        await uow.CommitAsync();

        // The saved receipt is read after commit on a separate connection with no transaction.
        await using var c = await _db.OpenAsync();
        return (await LoadReceiptAsync(c, null, id))!;
    }
}
