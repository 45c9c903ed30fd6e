/*
 * Cancels a posted job work bill or delivery for the caller's branch inside one unit of work.
 * Permission and reason are checked first, then the document row is read and validated, its stock
 * movements removed, its status set to CANCELLED with row_version bumped, an audit entry written,
 * and the commit made last. The bill path also blocks cancellation when its seed lot has movements
 * from other documents, deletes the bill's work lines, and calls bill posting after the status
 * update.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.JobWork;

public partial class JobWorkService
{
    public virtual async Task CancelBillAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);
        await using var u = await UnitOfWork.BeginAsync(_db, default);
        var (status, branchId, lot) = await u.Connection.QuerySingleOrDefaultAsync<(string?, long, long?)>(
            new CommandDefinition("SELECT status, branch_id, seed_batch_id FROM jobwork_bills WHERE id = @id", new { id }, transaction: u.Transaction));
        // With no row, QuerySingleOrDefaultAsync yields the default tuple (null, 0, null), which
        // is the not-found case; a bill from another branch gets the same message.
        if ((status is null && branchId == 0 && lot is null) || branchId != s.BranchId) throw new BusinessRuleException("Job work bill not found.");
        // Any status other than POSTED counts as cancelled, so a second cancel stops here.
        if (status != "POSTED") throw new BusinessRuleException("This bill is already cancelled.");
        if (lot is long l)
        {
            // A single movement on the lot from a different document is enough to block; LIMIT 1
            // fetches its doc_no for the message.
            var soldOn = await u.Connection.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT doc_no FROM stock_movements WHERE batch_id = @lot AND NOT (doc_type = @doc AND doc_id = @id) LIMIT 1",
                new { lot = l, doc = BillDoc, id }, u.Transaction));
            if (soldOn is not null) throw new BusinessRuleException($"The cotton seed bought on this bill has already been used in {soldOn}. Reverse that entry first.");
        }
        // This runs only after the lot check passes, so a lot already used elsewhere keeps its
        // movements.
        await u.Connection.ExecuteAsync(new CommandDefinition("DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id", new { doc = BillDoc, id }, transaction: u.Transaction));
        await u.Connection.ExecuteAsync(new CommandDefinition("DELETE FROM jobwork_bill_work WHERE bill_id = @id", new { id }, transaction: u.Transaction));
        var nowUtc = DbFormat.Utc(_clock.UtcNow);
        await u.Connection.ExecuteAsync(new CommandDefinition(
            "UPDATE jobwork_bills SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = nowUtc, id }, transaction: u.Transaction));
        // Called after the status update, within the same transaction, so it sees the row as
        // CANCELLED.
        await Posting.PostJobWorkBillAsync(u.Connection, u.Transaction, id, s.UserId, nowUtc);
        await _audit.WriteAsync(u, s.UserId, "jobwork_bills", id, "CANCEL", reason: reason);
        // Commit comes last, so a throw at any earlier step never reaches it.
        await u.CommitAsync(default);
    }

    public virtual async Task CancelDeliveryAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);
        await using var u = await UnitOfWork.BeginAsync(_db, default);
        var (status, branchId) = await u.Connection.QuerySingleOrDefaultAsync<(string?, long)>(
            new CommandDefinition("SELECT status, branch_id FROM jobwork_deliveries WHERE id = @id", new { id }, transaction: u.Transaction));
        // Same default-tuple test as for bills: a missing row reads as (null, 0).
        if ((status is null && branchId == 0) || branchId != s.BranchId) throw new BusinessRuleException("Job work delivery not found.");
        if (status != "POSTED") throw new BusinessRuleException("This delivery is already cancelled.");
        // Deliveries have no lot check; their stock movements are deleted directly.
        await u.Connection.ExecuteAsync(new CommandDefinition("DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id", new { doc = DeliveryDoc, id }, transaction: u.Transaction));
        var nowUtc = DbFormat.Utc(_clock.UtcNow);
        await u.Connection.ExecuteAsync(new CommandDefinition(
            "UPDATE jobwork_deliveries SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = nowUtc, id }, transaction: u.Transaction));
        await _audit.WriteAsync(u, s.UserId, "jobwork_deliveries", id, "CANCEL", reason: reason);
        await u.CommitAsync(default);
    }
}
