/*
 * Cancels a posted agency dispatch in one unit of work: it checks permission and reason, confirms
 * the dispatch is in the session's branch and still POSTED, deletes its stock movements, marks it
 * CANCELLED with a bumped row version, audits and commits. A helper validates a weighment against
 * branch, COMPLETED status and gate purpose, and rejects one already used by another posted
 * document.
 */
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Dapper;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Agency;

public partial class AgencyService
{
    public virtual async Task CancelDispatchAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission); DocHelpers.RequireReason(reason);
        await using var u = await UnitOfWork.BeginAsync(db, default);
        var cn = u.Connection; var tx = u.Transaction;
        var row = await cn.QuerySingleOrDefaultAsync<(string? Status, long BranchId)>("SELECT status, branch_id FROM agency_dispatches WHERE id = @id", new { id }, tx);
        // With no matching row the tuple defaults to (null, 0), which means missing; a dispatch of
        // another branch gets the same not-found message.
        if ((row.Status is null && row.BranchId == 0) || row.BranchId != s.BranchId) throw new BusinessRuleException("Agency dispatch not found.");
        if (row.Status != "POSTED") throw new BusinessRuleException("This dispatch is already cancelled.");
        // Removing the dispatch's stock movements undoes its stock effect; this and the status
        // update share one transaction, so nothing persists unless CommitAsync is reached.
        await cn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id", new { doc = DispatchDoc, id }, tx);
        await cn.ExecuteAsync("UPDATE agency_dispatches SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, tx);
        await audit.WriteAsync(u, s.UserId, "agency_dispatches", id, "CANCEL", reason: reason);
        await u.CommitAsync(default);
    }

    // Checks that the weighment is a completed agency weighment of the session's branch and is not already
    // used by another posted arrival/dispatch. Returns the vehicle number and the agency of its gate entry.
    private async Task<(string Vehicle, long? AgencyId)> CheckWeighmentAsync(SqliteConnection c,
        SqliteTransaction tx, SessionInfo s, long weighmentId, bool inward = false, long exceptDocId = 0)
    {
        var w = await c.QuerySingleOrDefaultAsync<(long BranchId, string Status, string Purpose, string Vehicle, long? AgencyId)>(
            @"SELECT w.branch_id, w.status, g.purpose, g.vehicle_number, g.agency_id FROM weighments w JOIN gate_entries g ON g.id = w.gate_entry_id WHERE w.id = @weighmentId",
            new { weighmentId }, tx);
        var expected = inward ? "INWARD_CCI" : "OUTWARD_CCI";
        // A missing row yields an all-default tuple, treated as not found.
        if ((w.BranchId == 0 && w.Status is null && w.Purpose is null && w.Vehicle is null && w.AgencyId is null)
            || w.BranchId != s.BranchId || w.Status != "COMPLETED" || w.Purpose != expected)
            throw new BusinessRuleException($"The weighment is not a completed {(inward ? "CCI / agency inward" : "CCI / agency outward")} weighment.");
        // exceptDocId lets a document being edited skip its own row, e.g. dispatch 7 ignores id 7;
        // with the default 0 every posted document counts.
        var dup = await c.ExecuteScalarAsync<string?>(inward ? @"SELECT arrival_no FROM agency_arrivals WHERE weighment_id = @weighmentId AND status = 'POSTED' AND id <> @exceptDocId" : @"SELECT dispatch_no FROM agency_dispatches WHERE weighment_id = @weighmentId AND status = 'POSTED' AND id <> @exceptDocId",
            new { weighmentId, exceptDocId }, tx);
        if (dup is not null) throw new BusinessRuleException($"This weighment is already entered in {dup}.");
        return (w.Vehicle, w.AgencyId);
    }
}
