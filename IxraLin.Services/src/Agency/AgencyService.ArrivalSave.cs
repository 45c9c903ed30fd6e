/*
 * Validates an agency's sysalor arrival and saves it in one unit of work. A new arrival gets a
 * document number in the current financial year and a season stamp. It also gets an AGENCY-owned
 * stock batch linked back to it. A correction keeps the stored number, date, year and batch; it
 * rejects rows that are foreign, cancelled or stale, then updates the arrival and batch and clears
 * the arrival's old stock movements. Both paths then insert one IN movement, commit, and reread
 * the arrival on a fresh connection.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Agency;

/// <summary>
/// Agency (Kendra) purchases: arrivals of sysalor from a weighment station. A posted arrival creates
/// the consignment (its own sysalor lot) at the agency's godown — an <c>AGENCY</c>-owned batch with
/// an IN movement — atomically.
/// </summary>
public partial class AgencyService
{
    /// <summary>Saves an agency arrival (creating its sysalor consignment lot) or, when <c>Id</c> is set, corrects one.</summary>
    public virtual async Task<AgencyArrival> SaveArrivalAsync(SessionInfo s, AgencyArrivalInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        _guard.EnsureTransactionsAllowed();
        // Input checks run before the unit of work opens, so a bad request never touches the
        // database. Kg must be above zero, zero bags is allowed, and moisture is optional but
        // accepts 0 and 50 inclusive.
        if (r.Kg <= 0)
            throw new BusinessRuleException("Enter the sysalor weight in kg.");
        if (r.Bags < 0)
            throw new BusinessRuleException("Bags cannot be negative.");
        if (r.MoisturePercent is { } m && (m < 0 || m > 50))
            throw new BusinessRuleException("Moisture must be between 0 and 50 %.");
        if (r.RatePerQtl < 0)
            throw new BusinessRuleException("The rate cannot be negative.");
        // The non-null result of DocHelpers.Blank is what gets stored as the farmer; a null result
        // stops the save.
        if (DocHelpers.Blank(r.FarmerName) is not { } farmer)
            throw new BusinessRuleException("Enter the farmer's name.");

        // Every read and write below shares this transaction, and nothing is committed unless
        // CommitAsync near the end is reached.
        await using var uow = await UnitOfWork.BeginAsync(db).ConfigureAwait(false);
        var tx = uow.Transaction;

        var agencyName = await AgencyNameAsync(uow.Connection, tx, s, r.AgencyId).ConfigureAwait(false);
        // Godown, item and variety ids are each checked through CheckRefAsync with the session
        // before the item's category is read.
        await DocHelpers.CheckRefAsync(uow.Connection, tx, "godowns", r.GodownId, s, "Godown").ConfigureAwait(false);
        await DocHelpers.CheckRefAsync(uow.Connection, tx, "items", r.ItemId, s, "Item").ConfigureAwait(false);
        await DocHelpers.CheckRefAsync(uow.Connection, tx, "varieties", r.VarietyId, s, "Variety").ConfigureAwait(false);
        var category = await uow.Connection.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT category FROM items WHERE id = @ItemId", new { r.ItemId }, tx)).ConfigureAwait(false);
        // An item id that matches no row also gives a null category here, which fails this
        // comparison.
        if (category != "SYSALOR")
            throw new BusinessRuleException("Agency arrivals are for sysalor. Choose a sysalor item.");

        // The typed vehicle number is upper-cased. When a weighment is linked, the next block
        // replaces it with the vehicle returned by CheckWeighmentAsync.
        var vehicle = DocHelpers.Blank(r.VehicleNumber)?.ToUpperInvariant();
        if (r.WeighmentId is { } wid)
        {
            (vehicle, var wAgency) = await CheckWeighmentAsync(uow.Connection, tx, s, wid, inward: true, r.Id).ConfigureAwait(false);
            // A weighment pinned to an agency must match the chosen agency. A weighment whose
            // agency comes back null is accepted for any agency.
            if (wAgency is { } pinned && pinned != r.AgencyId)
                throw new BusinessRuleException("The weighment is for another agency.");
        }

        // All quantities are stored as integers: grams for weight, basis points for moisture, and
        // paise for rate and amount. For example, 12.5 % moisture becomes 1250, since 1 % is 100
        // basis points.
        var w = Weight.FromKg(r.Kg);
        var qtyG = w.Grams;
        var moisture = r.MoisturePercent is { } mp ? (int?)BasisPoints.FromPercent(mp).Value : null;
        var rateP = Money.FromRupees(r.RatePerQtl).Paise;
        var amountP = w.AmountAtRatePerQuintal(new Money(rateP)).Paise;
        var now = DbFormat.Utc(clock.UtcNow);
        // Bundles the normalized values so the insert and update statements bind identical data.
        var row = new { r.AgencyId, r.WeighmentId, vehicle, farmer, village = DocHelpers.Blank(r.Village), agencyRef = DocHelpers.Blank(r.AgencyRef), r.GodownId, r.ItemId, r.VarietyId, r.Bags, qtyG, moisture, rateP, amountP, remarks = DocHelpers.Blank(r.Remarks) };

        long rowId;
        long fyId;
        string no;
        string date;
        long batchId;
        // An Id of 0 means a new arrival; any other value is treated as a correction of an
        // existing row.
        if (r.Id == 0)
        {
            var today = clock.Today;
            (fyId, var fy) = await DocHelpers.FyForAsync(uow.Connection, tx, s.CompanyId, today).ConfigureAwait(false);
            // The series, with prefix CA/{fy}/ and width 5, is ensured before NextAsync draws from
            // it. The drawn number also becomes the batch_no.
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, ArrivalDoc, $"CA/{fy}/", 5).ConfigureAwait(false);
            no = await numbering.NextAsync(uow, s.BranchId, fyId, ArrivalDoc).ConfigureAwait(false);
            date = DbFormat.Date(today);
            // The crop season at the moment of buying — stamped once, so a later season-date edit
            // never silently reassigns an old purchase.
            var seasonId = await uow.Connection.ExecuteScalarAsync<long?>(new CommandDefinition(
                "SELECT id FROM seasons WHERE company_id = @cid AND is_active = 1 AND @date BETWEEN from_date AND to_date ORDER BY from_date DESC LIMIT 1",
                new { cid = s.CompanyId, date }, tx)).ConfigureAwait(false);
            // The season id may be null when no active season covers today; the insert stores it
            // as is.
            rowId = await uow.Connection.ExecuteScalarAsync<long>(new CommandDefinition(
                @"INSERT INTO agency_arrivals (branch_id, fy_id, season_id, arrival_no, arrival_date, agency_id, weighment_id, vehicle_number, farmer_name, village,
    agency_ref, godown_id, item_id, variety_id, bags, qty_g, moisture_bp, rate_p, amount_p, remarks, created_by, created_at_utc)
VALUES (@b, @fyId, @season, @no, @date, @AgencyId, @WeighmentId, @vehicle, @farmer, @village, @agencyRef, @GodownId, @ItemId, @VarietyId, @Bags, @g,
    @moisture, @rateP, @amountP, @remarks, @user, @now)
RETURNING id", new { b = s.BranchId, fyId, season = seasonId, no, date, row.AgencyId, row.WeighmentId, vehicle, farmer, village = row.village, agencyRef = row.agencyRef, row.GodownId, row.ItemId, row.VarietyId, row.Bags, g = qtyG, moisture, rateP, amountP, remarks = row.remarks, user = s.UserId, now }, tx)).ConfigureAwait(false);
            // The batch records the arrival's id as its origin, so the arrival must be inserted
            // first. The arrival then gets batch_id through the update that follows.
            batchId = await uow.Connection.ExecuteScalarAsync<long>(new CommandDefinition(
                @"INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, owner_kind, agency_id, season_id, moisture_bp, created_at_utc)
VALUES (@b, @no, @ItemId, @VarietyId, @doc, @id, 'AGENCY', @AgencyId, @season, @moisture, @now) RETURNING id",
                new { b = s.BranchId, no, r.ItemId, r.VarietyId, doc = ArrivalDoc, id = rowId, r.AgencyId, season = seasonId, moisture, now }, tx)).ConfigureAwait(false);
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                "UPDATE agency_arrivals SET batch_id = @batchId WHERE id = @id", new { batchId, id = rowId }, tx)).ConfigureAwait(false);
            // The audit entry carries the document number together with the raw input.
            await audit.WriteAsync(uow, s.UserId, "agency_arrivals", rowId, "INSERT", null, new { doc = no, r }).ConfigureAwait(false);
        }
        else
        {
            // When no row exists the tuple comes back as default, which the next check catches.
            var existing = await uow.Connection.QuerySingleOrDefaultAsync<(string status, long fyId, string arrivalNo, string arrivalDate, long rowVersion, long branchId, long batchId)>(
                new CommandDefinition("SELECT status, fy_id, arrival_no, arrival_date, row_version, branch_id, batch_id FROM agency_arrivals WHERE id = @Id",
                    new { r.Id }, tx)).ConfigureAwait(false);
            // A row in another branch is reported as not found, the same as a missing one.
            if (existing == default || existing.branchId != s.BranchId) throw new BusinessRuleException("Agency arrival not found.");
            if (existing.status != "POSTED") throw new BusinessRuleException("A cancelled arrival cannot be edited.");
            // Optimistic concurrency: the caller's RowVersion must equal the stored one, and the
            // update below increments it. A second save using the same version therefore fails.
            if (existing.rowVersion != r.RowVersion) throw new BusinessRuleException("This arrival was changed by someone else. Please reload and try again.");
            rowId = r.Id;
            fyId = existing.fyId;
            no = existing.arrivalNo;
            date = existing.arrivalDate;
            batchId = existing.batchId;
            // This check runs before any write, so if it throws the correction leaves everything
            // unchanged.
            await EnsureLotUnusedAsync(uow.Connection, tx, batchId, ArrivalDoc, rowId).ConfigureAwait(false);
            // The snapshot is taken before the update so the audit entry records the prior state.
            var before = await LoadArrivalAsync(uow.Connection, tx, rowId).ConfigureAwait(false);
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                @"UPDATE agency_arrivals SET agency_id = @AgencyId, weighment_id = @WeighmentId, vehicle_number = @vehicle, farmer_name = @farmer, village = @village,
    agency_ref = @agencyRef, godown_id = @GodownId, item_id = @ItemId, variety_id = @VarietyId, bags = @Bags, qty_g = @g, moisture_bp = @moisture,
    rate_p = @rateP, amount_p = @amountP, remarks = @remarks, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                new { row.AgencyId, row.WeighmentId, vehicle, farmer, village = row.village, agencyRef = row.agencyRef, row.GodownId, row.ItemId, row.VarietyId, row.Bags, g = qtyG, moisture, rateP, amountP, remarks = row.remarks, user = s.UserId, now, id = rowId }, tx)).ConfigureAwait(false);
            // The batch keeps its id and number; only item, variety, agency and moisture follow
            // the edit. The godown lives on the movement, not the batch.
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                "UPDATE stock_batches SET item_id = @ItemId, variety_id = @VarietyId, agency_id = @AgencyId, moisture_bp = @moisture WHERE id = @batchId",
                new { r.ItemId, r.VarietyId, r.AgencyId, moisture, batchId }, tx)).ConfigureAwait(false);
            // Every movement of this arrival is removed, so the single insert below replaces them.
            // On edit the movement keeps the original arrival date and year.
            await uow.Connection.ExecuteAsync(new CommandDefinition(
                "DELETE FROM stock_movements WHERE doc_type = @doc AND doc_id = @id", new { doc = ArrivalDoc, id = rowId }, tx)).ConfigureAwait(false);
            await audit.WriteAsync(uow, s.UserId, "agency_arrivals", rowId, "UPDATE", before, r).ConfigureAwait(false);
        }

        // The movement records grams and bags in, with value_p fixed at 0.
        await uow.Connection.ExecuteAsync(new CommandDefinition(
            @"INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
    doc_type, doc_id, doc_no, created_by, created_at_utc)
VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @batchId, @g, @Bags, 0, @doc, @id, @no, @user, @now)",
            new { b = s.BranchId, fyId, date, r.GodownId, r.ItemId, r.VarietyId, batchId, g = qtyG, r.Bags, doc = ArrivalDoc, id = rowId, no, user = s.UserId, now }, tx)).ConfigureAwait(false);
        await uow.CommitAsync().ConfigureAwait(false);

        // The result is reread on a new connection with no transaction, because the unit of work's
        // transaction has already been committed.
        await using var conn = await db.OpenAsync().ConfigureAwait(false);
        return await LoadArrivalAsync(conn, null, rowId).ConfigureAwait(false);
    }
}
