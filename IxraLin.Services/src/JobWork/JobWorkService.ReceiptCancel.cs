/*
 * Validates weighments for job work documents and cancels job work receipts, as part of a larger
 * partial service. The weighment check runs inside the caller's transaction. It rejects weighments
 * that are not completed, belong to another branch, have the wrong gate purpose, or already feed a
 * different posted receipt or delivery. Cancellation opens its own unit of work and checks
 * permission, reason, branch and status. It then calls EnsureLotUnusedAsync on the receipt's
 * batch, deletes the receipt's stock movements, marks it cancelled, audits the change and commits.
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
    // ---------- weighment link (one full quantity per weighment) ----------

    /// <summary>
    /// Validates that a weighment can feed a job work entry (once): it must be completed, for
    /// the right side (inward/outward) and in this branch, and not already used on another
    /// posted entry. Returns the gate-linked vehicle number/party to carry forward.
    /// </summary>
    private static async Task<(string? Vehicle, long? PartyId)> CheckWeighmentAsync(
        SqliteConnection c, SqliteTransaction tx, SessionInfo s, long weighmentId, bool inward = false,
        long exceptDocId = 0, CancellationToken ct = default)
    {
        // The inner join means a weighment with no gate entry also returns no row.
        var w = await c.QuerySingleOrDefaultAsync<(long BranchId, string Status, string Purpose,
            string? VehicleNumber, long? PartyId)>(
            @"SELECT w.branch_id, w.status, g.purpose, g.vehicle_number, g.party_id
              FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id
              WHERE w.id = @weighmentId",
            new { weighmentId }, tx);
        var expectedPurpose = inward ? "INWARD_JOBWORK" : "OUTWARD_JOBWORK";
        // A missing row comes back as the default tuple with zero and null fields. It gets the
        // same message as a branch, status or purpose mismatch.
        if (w.BranchId == 0 && w.Status is null && w.Purpose is null && w.VehicleNumber is null && w.PartyId is null
            || w.BranchId != s.BranchId || w.Status != "COMPLETED" || w.Purpose != expectedPurpose)
            throw new BusinessRuleException(
                $"The weighment is not a completed {(inward ? "job work inward" : "job work outward")} weighment.");

        // One full weighment feeds exactly one job work entry — so exceeding its quantity is
        // impossible by construction.
        var usedTable = inward ? "jobwork_receipts" : "jobwork_deliveries";
        // Only POSTED documents hold a weighment, so cancelling one frees it again. exceptDocId
        // lets the document being edited keep its own weighment.
        var usedDocNo = await c.ExecuteScalarAsync<string?>(
            $"SELECT {(inward ? "receipt_no" : "delivery_no")} FROM {usedTable} WHERE weighment_id = @weighmentId AND status = 'POSTED' AND id <> @exceptDocId",
            new { weighmentId, exceptDocId }, tx);
        if (usedDocNo is not null)
            throw new BusinessRuleException($"This weighment is already entered in {usedDocNo}.");

        // Both values come from the gate entry and may be null.
        return (w.VehicleNumber, w.PartyId);
    }

    public virtual async Task CancelReceiptAsync(SessionInfo s, long id, string reason, CancellationToken ct = default)
    {
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);
        await using var uow = await UnitOfWork.BeginAsync(_db, default);
        var c = uow.Connection; var tx = uow.Transaction;

        var row = await c.QuerySingleOrDefaultAsync<(string Status, long BranchId, long BatchId)>(
            "SELECT status, branch_id, batch_id FROM jobwork_receipts WHERE id = @id",
            new { id }, tx);
        // A receipt from another branch is reported as not found, just like a missing row.
        if (row.Status is null && row.BranchId == 0 && row.BatchId == 0 || row.BranchId != s.BranchId)
            throw new BusinessRuleException("Job work receipt not found.");
        // Any status other than POSTED is treated as already cancelled.
        if (row.Status != "POSTED")
            throw new BusinessRuleException("This receipt is already cancelled.");

        // If this throws, the unit of work is never committed, so nothing changes.
        await EnsureLotUnusedAsync(c, tx, row.BatchId, ReceiptDoc, id);

        // Reverse this receipt's stock.
        await c.ExecuteAsync(
            "DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id",
            new { doc = ReceiptDoc, id }, tx);

        await c.ExecuteAsync(
            @"UPDATE jobwork_receipts SET status = 'CANCELLED', cancel_reason = @reason,
                                          modified_by = @user, modified_at_utc = @now, row_version = row_version + 1
              WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(_clock.UtcNow), id }, tx);

        // The audit entry goes through the same unit of work, so it commits or rolls back together
        // with the cancellation.
        await _audit.WriteAsync(uow, s.UserId, "jobwork_receipts", id, "CANCEL", null, null, reason);
        await uow.CommitAsync(default);
    }
}
