/*
 * Cancels posted agency arrivals and agency bills, each inside one unit of work whose connection
 * and transaction are shared by every query, the audit write and the commit. Both methods check
 * the cancel permission and a reason, load the row limited to the session's branch, reject
 * anything not POSTED, refuse when the document's lot has been used elsewhere, delete the
 * document's stock movements, then mark the row CANCELLED with the reason and a bumped
 * row_version. The bill path also deletes its work rows and calls the bill posting routine after
 * the status change.
 */
using System.Text.Json;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Accounts;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.JobWork;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Agency;

public partial class AgencyService
{
	public virtual async Task CancelArrivalAsync(SessionInfo s, long id, string reason)
	{
		DocHelpers.Require(s, CancelPermission);
		DocHelpers.RequireReason(reason);

		await using var uow = await UnitOfWork.BeginAsync(db);
		var conn = uow.Connection;
		var trn = uow.Transaction;

		var row = await conn.QuerySingleOrDefaultAsync<(string status, long branch_id, long batch_id)>(
			"SELECT status, branch_id, batch_id FROM agency_arrivals WHERE id = @id", new { id }, trn);
		// A missing row comes back as the default tuple (null, 0, 0), and a row from another
		// branch gets the same not-found message.
		if (row == (null, 0, 0) || row.branch_id != s.BranchId)
		{
			throw new BusinessRuleException("Agency arrival not found.");
		}

		if (row.status != "POSTED")
		{
			throw new BusinessRuleException("This arrival is already cancelled.");
		}

		// This lot check runs before the arrival's own stock movements are deleted.
		await EnsureLotUnusedAsync(conn, trn, row.batch_id, ArrivalDoc, id);
		await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id",
			new { doc = ArrivalDoc, id }, trn);
		await conn.ExecuteAsync(
			"UPDATE agency_arrivals SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
			new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, trn);

		await audit.WriteAsync(
			uow,
			s.UserId,
			"agency_arrivals",
			id,
			"CANCEL",
			null,
			null,
			reason);

		await uow.CommitAsync();
	}

	public virtual async Task CancelBillAsync(SessionInfo s, long id, string reason)
	{
		DocHelpers.Require(s, CancelPermission);
		DocHelpers.RequireReason(reason);

		await using var uow = await UnitOfWork.BeginAsync(db);
		var conn = uow.Connection;
		var trn = uow.Transaction;

		var row = await conn.QuerySingleOrDefaultAsync<(string status, long branch_id, long? seed_batch_id)>(
			"SELECT status, branch_id, seed_batch_id FROM agency_bills WHERE id = @id", new { id }, trn);
		// Here seed_batch_id is nullable, so a missing row reads as (null, 0, null).
		if (row == (null, 0, null) || row.branch_id != s.BranchId)
		{
			throw new BusinessRuleException("Agency bill not found.");
		}

		if (row.status != "POSTED")
		{
			throw new BusinessRuleException("This bill is already cancelled.");
		}

		if (row.seed_batch_id is long seedBatch)
		{
			// Only movements from other documents count: if seed lot 7 also appears in a movement
			// of another document, that document's doc_no is returned and the cancel is refused.
			var usedIn = await conn.ExecuteScalarAsync<string?>(
				"SELECT doc_no FROM stock_movements WHERE batch_id = @lot AND NOT (doc_type = @doc AND doc_id = @id) LIMIT 1",
				new { lot = seedBatch, doc = BillDoc, id }, trn);
			if (usedIn != null)
			{
				throw new BusinessRuleException(
					"The cotton seed bought on this bill has already been used in " + usedIn + ". Reverse that entry first.");
			}
		}

		await conn.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id",
			new { doc = BillDoc, id }, trn);
		await conn.ExecuteAsync("DELETE FROM agency_bill_work WHERE bill_id = @id", new { id }, trn);
		var now = DbFormat.Utc(clock.UtcNow);
		await conn.ExecuteAsync(
			"UPDATE agency_bills SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
			new { reason, user = s.UserId, now, id }, trn);
		// This is called after the work rows are deleted and the status is set to CANCELLED, on
		// the same transaction, so it reads the cancelled state.
		await Posting.PostAgencyBillAsync(conn, trn, id, s.UserId, now);

		await audit.WriteAsync(
			uow,
			s.UserId,
			"agency_bills",
			id,
			"CANCEL",
			null,
			null,
			reason);

		// The deletes, updates and audit entry are committed together only here.
		await uow.CommitAsync();
	}
}
