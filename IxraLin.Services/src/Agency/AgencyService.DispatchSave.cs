/*
 * Records an agency's dispatch of bales and loose seed, lint or waste. The request is checked
 * first; then, inside one unit of work, the header is numbered in the current financial year's
 * series and inserted, and each bale and each loose entry becomes a line while its stock is taken
 * out. Bales leave as their batch's whole remaining balance, and loose quantities are issued FIFO
 * from the agency's lots. Finally the total is set, the touched lots are checked, the audit is
 * written and the work commits, after which the saved dispatch is reloaded.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Agency;

public partial class AgencyService
{
    public virtual async Task<AgencyDispatch> SaveDispatchAsync(SessionInfo s, AgencyDispatchInput r)
    {
        DocHelpers.Require(s, CreatePermission);
        eae.EnsureTransactionsAllowed();

        // All of these checks run before any transaction opens, so a rejected request writes
        // nothing.
        if (r.BaleIds.Count == 0 && r.Loose.Count == 0)
            throw new BusinessRuleException("Add the bales or the seed / lint / waste being dispatched.");
        if (r.Loose.Any(l => l.Kg <= 0))
            throw new BusinessRuleException("Quantities must be more than zero.");
        if (r.Loose.Any(l => l.Bags < 0))
            throw new BusinessRuleException("Bags cannot be negative.");
        // A bale listed twice would otherwise have its stock taken out twice.
        if (r.BaleIds.Distinct().Count() != r.BaleIds.Count)
            throw new BusinessRuleException("A bale is added twice.");
        // Loose lines are keyed by item, variety and godown, so 100 kg and 50 kg of one item in
        // one godown must be sent as a single 150 kg line.
        if (r.Loose.GroupBy(l => new { l.ItemId, l.VarietyId, l.GodownId }).Any(g => g.Count() > 1))
            throw new BusinessRuleException("The same item and godown is entered twice. Enter it once with the total.");

        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection; var tx = uow.Transaction;

        var agency = await AgencyNameAsync(c, tx, s, r.AgencyId);

        var vehicle = DocHelpers.Blank(r.VehicleNumber)?.ToUpperInvariant();
        // A weighment supplies the vehicle number, replacing any typed one. It is refused only
        // when it names a different agency; one with no agency passes.
        if (r.WeighmentId is { } w)
        {
            (vehicle, var wAgency) = await CheckWeighmentAsync(c, tx, s, w);
            if (wAgency is { } weighed && weighed != r.AgencyId)
                throw new BusinessRuleException("The weighment is for another agency.");
        }

        var today = clock.Today;
        // Today's date picks the financial year, and its series is created with the CD/{fy}/
        // prefix if absent before the next number is drawn in the same unit of work.
        var (fyId, fy) = await DocHelpers.FyForAsync(c, tx, s.CompanyId, today);

        await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, DispatchDoc, $"CD/{fy}/", 5);
        var no = await numbering.NextAsync(uow, s.BranchId, fyId, DispatchDoc);
        var date = DbFormat.Date(today);
        var now = DbFormat.Utc(clock.UtcNow);

        // The total quantity is known only after the lines are counted, so it is added as an
        // UPDATE once the FIFO takes have run.
        var id = await c.ExecuteScalarAsync<long>(
            @"INSERT INTO agency_dispatches (branch_id, fy_id, dispatch_no, dispatch_date, agency_id, weighment_id, vehicle_number, do_no, buyer_name, qty_g, bale_count,
    remarks, created_by, created_at_utc)
VALUES (@b, @fyId, @no, @date, @AgencyId, @WeighmentId, @vehicle, @doNo, @buyer, 1, @bales, @remarks, @user, @now) RETURNING id",
            new { b = s.BranchId, fyId, no, date, r.AgencyId, r.WeighmentId, vehicle, doNo = DocHelpers.Blank(r.DoNo)?.ToUpperInvariant(), buyer = DocHelpers.Blank(r.BuyerName), bales = r.BaleIds.Count, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);

        // Line numbers run on from bales into loose lines; lots gathers every batch touched for
        // the negative-balance check at the end.
        var line = 0; long total = 0;
        var lots = new List<long>();

        foreach (var baleId in r.BaleIds)
        {
            var b = await c.QuerySingleOrDefaultAsync<(long Batch, string? BaleNo, long ItemId, long? VarietyId, string Status, string OwnerKind, long? AgencyId)>(
                @"SELECT bl.batch_id, bl.bale_no, bl.item_id, bl.variety_id, bl.status, b.owner_kind, b.agency_id
FROM bales bl JOIN stock_batches b ON b.id = bl.batch_id WHERE bl.id = @baleId AND bl.branch_id = @br", new { baleId, br = s.BranchId }, tx);
            // Any status other than POSTED is reported the same as a missing bale.
            if (b == default || b.Status != "POSTED")
                throw new BusinessRuleException("Bale not found.");
            if (b.OwnerKind != "AGENCY" || b.AgencyId != r.AgencyId)
                throw new BusinessRuleException($"Bale {b.BaleNo} does not belong to {agency}.");

            // The bale's quantity and godown come from its batch's positive balance; no such
            // balance means the bale is not in stock.
            var held = await c.QuerySingleOrDefaultAsync<(long GodownId, long Bal)>(
                "SELECT godown_id, SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements WHERE batch_id = @BatchId GROUP BY godown_id HAVING bal > 0", new { BatchId = b.Batch }, tx);
            if (held == default)
                throw new BusinessRuleException($"Bale {b.BaleNo} is not in stock.");

            await c.ExecuteAsync(
                "INSERT INTO agency_dispatch_lines (dispatch_id, line_no, item_id, variety_id, godown_id, bale_id, bags, qty_g) VALUES (@id, @line, @ItemId, @VarietyId, @GodownId, @baleId, 1, @G)",
                new { id, line = ++line, b.ItemId, b.VarietyId, held.GodownId, baleId, G = held.Bal }, tx);
            // The full balance leaves as one bag, matching the line written above.
            await AgencyService.OutAsync(c, tx, s.BranchId, fyId, date, held.GodownId, b.ItemId, b.VarietyId, b.Batch, held.Bal, 1,
                DispatchDoc, id, no, s.UserId, now);
            total += held.Bal; lots.Add(b.Batch);
        }

        // Loose seed / lint / waste: these are stock lots and must be taken as such.
        foreach (var x in r.Loose)
        {
            await DocHelpers.CheckRefAsync(c, tx, "items", x.ItemId, s, "Item");
            await DocHelpers.CheckRefAsync(c, tx, "godowns", x.GodownId, s, "Godown");
            // Kilograms become grams, the unit held in qty_g.
            var g = Weight.FromKg(x.Kg).Grams;

            await c.ExecuteAsync(
                "INSERT INTO agency_dispatch_lines (dispatch_id, line_no, item_id, variety_id, godown_id, bags, qty_g) VALUES (@id, @line, @ItemId, @VarietyId, @GodownId, @Bags, @g)",
                new { id, line = ++line, x.ItemId, x.VarietyId, x.GodownId, x.Bags, g }, tx);

            // The lots the FIFO issue drew from are kept for the final check.
            lots.AddRange(await AgencyService.IssueAgencyFifoAsync(c, tx, s.BranchId, fyId, date, x.GodownId, x.ItemId, x.VarietyId, r.AgencyId, g, x.Bags,
                DispatchDoc, id, no, s.UserId, now, null, false));
            total += g;
        }

        // Replaces the placeholder 1 written by the insert.
        await c.ExecuteAsync("UPDATE agency_dispatches SET qty_g = @total WHERE id = @id", new { total, id }, tx);
        // Runs once every take is done, so lots drawn by both bales and loose lines are checked
        // together before commit.
        await DocHelpers.EnsureLotsNotNegativeAsync(c, tx, lots);
        await audit.WriteAsync(uow, s.UserId, "agency_dispatches", id, "INSERT", null, new { no, r });
        await uow.CommitAsync();

        // Reads after commit on a separate connection with no transaction.
        await using var rc = await db.OpenAsync();
        return await AgencyService.LoadDispatchAsync(rc, null, id);
    }
}
