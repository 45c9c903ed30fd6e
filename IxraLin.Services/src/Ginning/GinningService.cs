/*
 * Records the ginning of sysalor lots into new output lots, and keeps stock movements, lot lineage
 * and the audit trail in step with each gin. The read methods each open their own connection, and
 * list and get rebuild each batch through the shared private loader. Saving checks the form, then,
 * inside one unit of work, checks each input lot's owner and godown balance, writes the header and
 * consumption movements, creates one output lot per output line with its receipt movement and
 * lineage, commits, and reloads. Editing and cancelling both first refuse if any output lot has a
 * movement from another document, then delete this gin's stock movements. An edit also deletes the
 * gin's input lines, output lines, lineage and output lots before writing them again.
 */
using System.Linq;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Ginning;

/// <summary>
/// Holds no state beyond its injected collaborators. Every public method takes the session, so the
/// branch, company and user come from the caller on each call.
/// </summary>
public class GinningService
{
    private readonly SqliteConnectionFactory _db;
    private readonly NumberingService _numbering;
    private readonly AuditService _audit;
    /// <summary>
    /// Set from the license argument. SaveAsync calls EnsureTransactionsAllowed on it right after
    /// the permission check and before any form check. CancelAsync does not call it.
    /// </summary>
    private readonly ILicenseGuard dnl;
    /// <summary>
    /// Supplies the UTC timestamp written to the created and modified columns, and the Today value
    /// used as a new batch's date.
    /// </summary>
    private readonly Infrastructure.IClock _clock;

    public const string ViewPermission = "GINNING.VIEW";
    public const string CreatePermission = "GINNING.CREATE";
    public const string CancelPermission = "GINNING.CANCEL";
    /// <summary>
    /// Key of the numbering series. The same literal 'GINNING' is written directly in the SQL as
    /// the movement doc_type and the lot origin_doc_type, so the two must stay equal.
    /// </summary>
    private const string DocType = "GINNING";

    public GinningService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
        ILicenseGuard license, Infrastructure.IClock clock)
    {
        _db = db; _numbering = numbering; _audit = audit; dnl = license; _clock = clock;
    }

    /// <summary>
    /// Sysalor lots with stock left in this branch, per godown, for the picker. <paramref name="editingId"/>
    /// is the gin being edited (0 for a new one); its own movements are left out of the balance.
    /// Not gated on a permission.
    /// </summary>
    public virtual async Task<IReadOnlyList<AvailableSysalorLot>> AvailableLotsAsync(SessionInfo s, long editingId = 0)
    {
        await using var conn = await _db.OpenAsync();
        // Balances are summed per lot and godown, so a lot held in two godowns gives two rows, and
        // HAVING bal > 0 drops any lot that is empty in that godown. Example: 1,000 kg in and 400
        // kg out in one godown gives a 600 kg row. If those 400 kg were taken out by the gin being
        // edited, they are excluded and the row shows 1,000 kg, so the picker offers what that gin
        // may consume again.
        const string sql = """
            SELECT m.batch_id, b.batch_no, m.godown_id, g.name, m.item_id, i.name, m.variety_id, v.name,
                   b.owner_kind, b.owner_party_id, b.agency_id, COALESCE(op.name, ag.name, ''), b.moisture_bp,
                   SUM(m.bags_in - m.bags_out), SUM(m.qty_in_g - m.qty_out_g) AS bal
            FROM stock_movements m
            JOIN stock_batches b ON b.id = m.batch_id JOIN godowns g ON g.id = m.godown_id JOIN items i ON i.id = m.item_id
            LEFT JOIN varieties v ON v.id = m.variety_id LEFT JOIN parties op ON op.id = b.owner_party_id LEFT JOIN agencies ag ON ag.id = b.agency_id
            WHERE m.branch_id = @b AND i.category = 'SYSALOR' AND NOT (m.doc_type = 'GINNING' AND m.doc_id = @editingId)
            GROUP BY m.batch_id, m.godown_id HAVING bal > 0
            ORDER BY b.owner_kind, b.batch_no, g.name
            """;

        // Dapper fills value tuples by position, so the tuple fields must stay in the same order
        // as the SELECT columns.
        var rows = await conn.QueryAsync<(long BatchId, string BatchNo, long GodownId, string GodownName,
            long ItemId, string ItemName, long? VarietyId, string? VarietyName,
            string OwnerKind, long? OwnerPartyId, long? AgencyId, string? OwnerName, long? MoistureBp,
            long Bags, long Balance)>(sql, new { b = s.BranchId, editingId });

        // An empty owner name, which is the COALESCE fallback, becomes null, and moisture basis
        // points narrow to int. A negative bag sum is floored at 0. The weight needs no floor,
        // because HAVING kept only positive balances, and Weight turns grams into kilograms.
        return rows.Select(r => new AvailableSysalorLot(r.BatchId, r.BatchNo, r.GodownId, r.GodownName,
            r.ItemId, r.ItemName, r.VarietyId, r.VarietyName,
            r.OwnerKind, r.OwnerPartyId, r.AgencyId,
            string.IsNullOrEmpty(r.OwnerName) ? null : r.OwnerName,
            r.MoistureBp is { } mp ? (int)mp : null,
            (int)Math.Max(0L, r.Bags),
            new Weight(r.Balance).Kg)).ToList();
    }

    /// <summary>
    /// Active output items for the ginning page (lint, cotton seed, waste, short fibre, droppings).
    /// Not gated on a permission: it is a read-only list.
    /// </summary>
    public virtual async Task<IReadOnlyList<GinningOutputItem>> OutputItemsAsync(SessionInfo s)
    {
        await using var conn = await _db.OpenAsync();
        // Scoped by company, not branch, and sorted by id. SaveAsync checks output categories
        // separately, against GinningCalc.OutputCategories, and does not use this list.
        const string sql =
            "SELECT id, name, category FROM items WHERE company_id = @cid AND is_active = 1 "
            + "AND category IN ('LINT','COTTON_SEED','WASTE','SHORT_FIBRE','DROPPINGS') ORDER BY id";
        var rows = await conn.QueryAsync<(long Id, string Name, string Category)>(sql, new { cid = s.CompanyId });
        return rows.Select(r => new GinningOutputItem(r.Id, r.Name, r.Category)).ToList();
    }

    // ==================== Read ====================

    public virtual async Task<IReadOnlyList<GinningBatch>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // BETWEEN includes both the from and to dates, and the newest ids come first.
        var ids = await conn.QueryAsync<long>(
            "SELECT id FROM ginning_batches WHERE branch_id = @b AND batch_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<GinningBatch>();
        // Each batch is loaded with the loader's three queries on this connection, so a list of n
        // batches costs 3n + 1 queries.
        foreach (var id in ids) list.Add(await LoadAsync(conn, null, id));
        return list;
    }

    public virtual async Task<GinningBatch?> GetAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await _db.OpenAsync();
        // The loaded record carries no branch, so the branch is read by a second query. A batch of
        // another branch returns null, exactly like a missing one.
        var batch = await LoadAsync(conn, null, id);
        if (batch is null) return null;
        var branch = await conn.ExecuteScalarAsync<long>("SELECT branch_id FROM ginning_batches WHERE id = @id", new { id });
        return branch == s.BranchId ? batch : null;
    }

    /// <summary>
    /// Builds the full record from three queries: header, input lines and output lines. It runs
    /// them on the given transaction when one is passed, which lets an edit take its
    /// before-snapshot inside its unit of work. It does no permission or branch check of its own.
    /// </summary>
    private static async Task<GinningBatch?> LoadAsync(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, long id)
    {
        var h = await c.QuerySingleOrDefaultAsync<(long Id, string BatchNo, string BatchDate, string? SeasonName,
            long? ShiftId, string? ShiftName, long? MachineId, string? MachineName, string? OperatorName,
            string OwnerKind, string? OwnerName,
            long? MoistureBp, long InputG, long OutputG, string Status, string? Remarks,
            string? CancelReason, long RowVersion)>(
            """
            SELECT gb.id, gb.batch_no, gb.batch_date, se.name, gb.shift_id, sh.name, gb.machine_id, mc.name, gb.operator_name,
                   gb.owner_kind, COALESCE(op.name, ag.name, ''), gb.moisture_bp, gb.input_g, gb.output_g, gb.status, gb.remarks, gb.cancel_reason, gb.row_version
            FROM ginning_batches gb LEFT JOIN machines mc ON mc.id = gb.machine_id LEFT JOIN shifts sh ON sh.id = gb.shift_id
            LEFT JOIN seasons se ON se.id = gb.season_id LEFT JOIN parties op ON op.id = gb.owner_party_id LEFT JOIN agencies ag ON ag.id = gb.agency_id
            WHERE gb.id = @id
            """, new { id }, tx);
        // QuerySingleOrDefault gives the default tuple when no header row exists, and that is read
        // as not found.
        if (h == default) return null;

        // ORDER BY id returns the lines in insertion order. SaveAsync inserts them in form order,
        // so the lines come back as entered.
        var inputs = await c.QueryAsync<(long BatchId, string BatchNo, long GodownId, string GodownName,
            string ItemName, string? VarietyName, long Qty, long Bags)>(
            """
            SELECT gi.batch_id, b.batch_no, gi.godown_id, g.name, i.name, v.name, gi.qty_g, gi.bags
            FROM ginning_inputs gi JOIN stock_batches b ON b.id = gi.batch_id JOIN godowns g ON g.id = gi.godown_id
            JOIN items i ON i.id = gi.item_id LEFT JOIN varieties v ON v.id = gi.variety_id
            WHERE gi.ginning_batch_id = @id ORDER BY gi.id
            """, new { id }, tx);
        // output_batch_id may be null, so the lot join is a LEFT join and both OutBatchNo and
        // OutBatchId can be null.
        var outputs = await c.QueryAsync<(long ItemId, string ItemName, string Category, long GodownId, string GodownName,
            long Qty, long Bags, string? OutBatchNo, long? OutBatchId)>(
            """
            SELECT go.item_id, i.name, i.category, go.godown_id, g.name, go.qty_g, go.bags, b.batch_no, go.output_batch_id
            FROM ginning_outputs go JOIN items i ON i.id = go.item_id JOIN godowns g ON g.id = go.godown_id
            LEFT JOIN stock_batches b ON b.id = go.output_batch_id
            WHERE go.ginning_batch_id = @id ORDER BY go.id
            """, new { id }, tx);

        // The owner name becomes null when neither a party nor an agency joined. Grams become
        // kilograms, and bag counts narrow to int.
        return new GinningBatch(h.Id, h.BatchNo, h.BatchDate,
            h.SeasonName, h.ShiftId, h.ShiftName, h.MachineId, h.MachineName,
            h.OperatorName,
            h.OwnerKind, string.IsNullOrEmpty(h.OwnerName) ? null : h.OwnerName,
            h.MoistureBp is { } mp ? (int)mp : null,
            new Weight(h.InputG).Kg, new Weight(h.OutputG).Kg, h.Status,
            h.Remarks, h.CancelReason, h.RowVersion,
            inputs.Select(i => new GinningInputRow(i.BatchId, i.BatchNo, i.GodownId, i.GodownName,
                i.ItemName, i.VarietyName, new Weight(i.Qty).Kg, (int)i.Bags)).ToList(),
            outputs.Select(o => new GinningOutputRow(o.ItemId, o.ItemName, o.Category, o.GodownId, o.GodownName,
                new Weight(o.Qty).Kg, (int)o.Bags, o.OutBatchNo, o.OutBatchId)).ToList());
    }

    // ==================== Save ====================

    /// <summary>
    /// Create or edit a ginning batch. Each entered output becomes a new lot owned like the
    /// sysalor it came from, the inputs' value is spread over the outputs by weight, and the
    /// whole thing is one transaction.
    /// </summary>
    public virtual async Task<GinningBatch> SaveAsync(SessionInfo s, GinningInput r)
    {
        // The permission check and the dnl call come before any connection is opened, so a refused
        // request never starts a transaction.
        DocHelpers.Require(s, CreatePermission);
        dnl.EnsureTransactionsAllowed();

        if (r.Inputs.Count == 0)
            throw new BusinessRuleException("Add at least one sysalor lot to gin.");
        if (r.Outputs.Count == 0)
            throw new BusinessRuleException("Enter the output (lint, cotton seed, waste).");
        // Zero and negative weights are both rejected, while zero bags are allowed.
        if (r.Inputs.Any(i => i.Kg <= 0) || r.Outputs.Any(o => o.Kg <= 0))
            throw new BusinessRuleException("Quantities must be more than zero.");
        if (r.Inputs.Any(i => i.Bags < 0) || r.Outputs.Any(o => o.Bags < 0))
            throw new BusinessRuleException("Bags cannot be negative.");
        // Moisture is optional; when it is given it must lie between 0 and 50 inclusive.
        if (r.MoisturePercent is { } mp && (mp < 0 || mp > 50))
            throw new BusinessRuleException("Moisture must be between 0 and 50 %.");
        // Duplicates are keyed on lot and godown, so the same lot drawn from two godowns is
        // allowed as two lines.
        if (r.Inputs.GroupBy(i => (i.BatchId, i.GodownId)).Any(g => g.Count() > 1))
            throw new BusinessRuleException("The same lot is added twice. Enter it once with the total quantity.");

        // Converted to grams once. consumedG[i] lines up with r.Inputs[i], and outputG[i] with
        // r.Outputs[i].
        var consumedG = r.Inputs.Select(i => Weight.FromKg(i.Kg).Grams).ToList();
        var outputG = r.Outputs.Select(o => Weight.FromKg(o.Kg).Grams).ToList();
        // Output may be less than the sysalor ginned, with the difference being loss, but never
        // more.
        if (outputG.Sum() > consumedG.Sum())
            throw new BusinessRuleException($"Output ({new Weight(outputG.Sum())}) is more than the sysalor ginned ({new Weight(consumedG.Sum())}). Check the quantities.");

        // All work up to CommitAsync runs in one transaction. If any step throws, the finally
        // block disposes the unit of work without committing it.
        var uow = await UnitOfWork.BeginAsync(_db);
        try
        {
            var conn = uow.Connection; var tx = uow.Transaction;
            await DocHelpers.CheckRefAsync(conn, tx, "machines", r.MachineId, s, "Machine");
            await DocHelpers.CheckRefAsync(conn, tx, "shifts", r.ShiftId, s, "Shift");

            // Check every input lot's balance in its godown, and take its owner and variety from
            // the lot, not the form: all inputs must belong to one owner (blank party and agency =
            // gin's own sysalor).
            var inputs = new List<(long BatchId, long ItemId, long? VarietyId, string? BatchNo, long G, long Value)>();
            (string? ownerKind, long? party, long? agency)? owner = null;
            for (int i = 0; i < r.Inputs.Count; i++)
            {
                var line = r.Inputs[i];
                // Each input's godown is checked against the session before the lot is read.
                await DocHelpers.CheckRefAsync(conn, tx, "godowns", line.GodownId, s, "Godown");
                var lot = await conn.QuerySingleOrDefaultAsync<(long ItemId, long? VarietyId, string? BatchNo,
                    string? Category, string? OwnerKind, long? Party, long? Agency)>(
                    """
                    SELECT b.item_id, b.variety_id, b.batch_no, it.category, b.owner_kind, b.owner_party_id, b.agency_id
                    FROM stock_batches b JOIN items it ON it.id = b.item_id WHERE b.id = @BatchId AND b.branch_id = @br
                    """,
                    new { line.BatchId, br = s.BranchId }, tx);
                // The lot must belong to this branch. A lot id from another branch is reported as
                // not found.
                if (lot == default) throw new BusinessRuleException("Sysalor lot not found.");
                // The category comes from the lot's own item, so the form cannot submit a lot of
                // another item as sysalor.
                if (lot.Category != "SYSALOR") throw new BusinessRuleException($"Lot {lot.BatchNo} is not sysalor.");
                var loadOwner = (ownerKind: lot.OwnerKind, party: lot.Party, agency: lot.Agency);
                // The first lot fixes the owner, and each later lot must match all three fields.
                // Nullable compares treat null as equal to null, so two own-sysalor lots with no
                // party and no agency pass.
                if (owner is null) owner = loadOwner;
                else if (owner.Value.ownerKind != loadOwner.ownerKind || owner.Value.party != loadOwner.party || owner.Value.agency != loadOwner.agency)
                    throw new BusinessRuleException($"Lot {lot.BatchNo} belongs to another owner. Gin own, job work and agency sysalor in separate batches (one party / agency per batch).");

                // balance in THIS godown, excluding our own earlier save
                var cur = await conn.QuerySingleAsync<(long Qty, long QtyIn, long ValueIn)>(
                    """
                    SELECT COALESCE(SUM(qty_in_g - qty_out_g), 0),
                           COALESCE((SELECT SUM(qty_in_g) FROM stock_movements WHERE batch_id = @BatchId AND qty_in_g > 0), 0),
                           COALESCE((SELECT SUM(value_p) FROM stock_movements WHERE batch_id = @BatchId AND qty_in_g > 0), 0)
                    FROM stock_movements WHERE batch_id = @BatchId AND godown_id = @GodownId AND NOT (doc_type = 'GINNING' AND doc_id = @Id)
                    """, new { line.BatchId, line.GodownId, r.Id }, tx);
                // cur.Qty is the balance in this godown, minus this gin's earlier movements. QtyIn
                // and ValueIn cover the lot's receipts in every godown, because their subqueries
                // have their own WHERE without the godown or gin filter.
                if (consumedG[i] > cur.Qty)
                    throw new BusinessRuleException($"Lot {lot.BatchNo} has only {new Weight(cur.Qty)} in this godown; {new Weight(consumedG[i])} entered.");

                // value taken out in proportion to the lot's received quantity
                var valueShare = cur.QtyIn == 0 ? 0L
                    : (long)Math.Round((decimal)consumedG[i] * cur.ValueIn / cur.QtyIn, MidpointRounding.AwayFromZero);

                // Worked value: a lot received 10,000 kg carrying 5,000,000 value units, and 2,500
                // kg is consumed. So valueShare = 2,500 × 5,000,000 / 10,000 = 1,250,000, rounded
                // half away from zero. A lot with no receipts gets 0. inputs[i] lines up with
                // r.Inputs[i].
                inputs.Add((line.BatchId, lot.ItemId, lot.VarietyId, lot.BatchNo, consumedG[i], valueShare));
            }

            // owner cannot be null here: the inputs were checked to be non-empty, and the first
            // loop pass sets it.
            var (ownerKind, ownerParty, ownerAgency) = owner!.Value;

            foreach (var o in r.Outputs)
            {
                await DocHelpers.CheckRefAsync(conn, tx, "items", o.ItemId, s, "Output item");
                await DocHelpers.CheckRefAsync(conn, tx, "godowns", o.GodownId, s, "Godown");
                // The category is read only for the ginning-output test below; a category outside
                // that set rejects the whole save.
                var cat = await conn.ExecuteScalarAsync<string>("SELECT category FROM items WHERE id = @ItemId", new { o.ItemId }, tx);
                if (!GinningCalc.OutputCategories.Contains(cat))
                    throw new BusinessRuleException("Ginning outputs are lint, cotton seed, waste, short fibre or droppings.");
            }
            // Outputs are deduplicated on item and godown, so the same lint item sent to two
            // godowns is two valid lines.
            if (r.Outputs.GroupBy(o => (o.ItemId, o.GodownId)).Any(g => g.Count() > 1))
                throw new BusinessRuleException("The same output is entered twice. Enter it once with the total quantity.");

            // This one timestamp is used for every row written or updated in this save.
            var now = DbFormat.Utc(_clock.UtcNow);
            // Stored as basis points, so 8.5 % is stored as 850; a missing percent stays null.
            int? moistureBp = r.MoisturePercent is { } mPct ? BasisPoints.FromPercent(mPct).Value : null;

            long id;
            long fyId;
            string batchNo;
            string batchDate;
            // A new gin takes its number and date from the numbering series and the clock's Today,
            // not from the form.
            if (r.Id == 0)
            {
                var today = _clock.Today;
                (fyId, var fyCode) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
                // The series is ensured with the prefix GB/{fyCode}/ and width 5 before NextAsync
                // draws from it. Both calls run in this unit of work.
                await _numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, DocType, $"GB/{fyCode}/", 5);
                batchNo = await _numbering.NextAsync(uow, s.BranchId, fyId, DocType);
                batchDate = DbFormat.Date(today);
                // Picks the active season covering the date that started latest, or null when no
                // season covers it.
                var seasonId = await conn.ExecuteScalarAsync<long?>(
                    "SELECT id FROM seasons WHERE company_id = @cid AND is_active = 1 AND @date BETWEEN from_date AND to_date ORDER BY from_date DESC LIMIT 1",
                    new { cid = s.CompanyId, date = batchDate }, tx);
                // The header totals are the gram sums that passed the output-versus-input check
                // above. Status and row_version are not written here.
                id = await conn.ExecuteScalarAsync<long>(
                    """
                    INSERT INTO ginning_batches (branch_id, fy_id, season_id, batch_no, batch_date, shift_id, machine_id, operator_name, owner_kind, owner_party_id,
                        agency_id, moisture_bp, input_g, output_g, remarks, created_by, created_at_utc)
                    VALUES (@b, @fyId, @seasonId, @no, @date, @ShiftId, @MachineId, @op, @ownerKind, @ownerParty, @ownerAgency, @moistureBp, @inSum, @outSum,
                        @remarks, @user, @now) RETURNING id
                    """, new {
                        b = s.BranchId, fyId, seasonId, no = batchNo, date = batchDate, r.ShiftId, r.MachineId,
                        op = DocHelpers.Blank(r.OperatorName), ownerKind, ownerParty, ownerAgency, moistureBp,
                        inSum = consumedG.Sum(), outSum = outputG.Sum(), remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now
                    }, tx);
                await _audit.WriteAsync(uow, s.UserId, "ginning_batches", id, "INSERT", null, new { no = batchNo, r });
            }
            else
            {
                // Edit path: the header is read inside the transaction so the status and version
                // checks see the current row.
                var head = await conn.QuerySingleOrDefaultAsync<(string Status, long FyId, string BatchNo, string BatchDate, long RowVersion, long BranchId)>(
                    "SELECT status, fy_id, batch_no, batch_date, row_version, branch_id FROM ginning_batches WHERE id = @Id", new { r.Id }, tx);
                // A missing batch and another branch's batch give the same message.
                if (head == default || head.BranchId != s.BranchId) throw new BusinessRuleException("Ginning batch not found.");
                // Only POSTED batches can be edited, and any other status gets the cancelled
                // message.
                if (head.Status != "POSTED") throw new BusinessRuleException("A cancelled batch cannot be edited.");
                // The form's RowVersion must equal the stored one. The UPDATE below increments it,
                // so a second save from the same stale form fails here.
                if (head.RowVersion != r.RowVersion) throw new BusinessRuleException("This batch was changed by someone else. Please reload and try again.");
                // The number, date and fiscal year stay those of the first save, so an edit never
                // renumbers or redates.
                id = r.Id;
                fyId = head.FyId;
                batchNo = head.BatchNo;
                batchDate = head.BatchDate;

                // Must run before RemoveStockAsync, so that no lot is deleted once another
                // document has moved it.
                await EnsureOutputsUnusedAsync(conn, tx, id);
                // The snapshot is taken before deletion so the audit row holds the old lines.
                var before = await LoadAsync(conn, tx, id);

                // Deletes this gin's movements, lineage, lines and output lots. The loops below
                // create fresh lots, numbered again from batchNo-1.
                await RemoveStockAsync(conn, tx, id, deleteLines: true);

                // season_id is not updated, so it keeps the value set when the gin was created.
                await conn.ExecuteAsync(
                    """
                    UPDATE ginning_batches SET shift_id = @ShiftId, machine_id = @MachineId, operator_name = @op, owner_kind = @ownerKind, owner_party_id = @ownerParty,
                        agency_id = @ownerAgency, moisture_bp = @moistureBp, input_g = @inSum, output_g = @outSum, remarks = @remarks,
                        modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id
                    """, new {
                        r.ShiftId, r.MachineId, op = DocHelpers.Blank(r.OperatorName), ownerKind, ownerParty, ownerAgency, moistureBp,
                        inSum = consumedG.Sum(), outSum = outputG.Sum(), remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now, id
                    }, tx);
                await _audit.WriteAsync(uow, s.UserId, "ginning_batches", id, "UPDATE", before, r);
            }

            // stock: consume each input lot
            var seasonIdForLot = await conn.ExecuteScalarAsync<long?>("SELECT season_id FROM ginning_batches WHERE id = @id", new { id }, tx);
            for (int i = 0; i < r.Inputs.Count; i++)
            {
                // Bags come from the form line; the item, variety, grams and value come from the
                // checked lot in inputs[i].
                var line = r.Inputs[i];
                var inf = inputs[i];

                await conn.ExecuteAsync(
                    """
                    INSERT INTO ginning_inputs (ginning_batch_id, batch_id, godown_id, item_id, variety_id, qty_g, bags) VALUES (@id, @BatchId, @GodownId, @ItemId, @VarietyId, @G, @Bags)
                    """, new { id, line.BatchId, line.GodownId, inf.ItemId, inf.VarietyId, G = inf.G, line.Bags }, tx);
                // The out movement carries the lot's valueShare and doc fields GINNING plus the
                // id. The balance queries and RemoveStockAsync match on those fields.
                await conn.ExecuteAsync(
                    """
                    INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,
                        doc_type, doc_id, doc_no, created_by, created_at_utc)
                    VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @BatchId, @G, @Bags, @Value, 'GINNING', @id, @no, @user, @now)
                    """, new {
                        b = s.BranchId, fyId, date = batchDate, line.GodownId, inf.ItemId, inf.VarietyId,
                        line.BatchId, G = inf.G, line.Bags, Value = inf.Value,
                        id, no = batchNo, user = s.UserId, now
                    }, tx);
            }

            // one output lot per entered output, owned like the sysalor; variety only when all inputs share one
            long? singleInputVariety = inputs.Select(l => l.VarietyId).Distinct().Count() == 1 ? inputs[0].VarietyId : null;
            // The consumed sysalor value moves to the outputs by weight. Any ginning loss (output
            // below input) carries no value of its own.
            var outputValues = DocHelpers.SplitByWeight(inputs.Sum(l => l.Value), outputG);

            for (int i = 0; i < r.Outputs.Count; i++)
            {
                var o = r.Outputs[i];
                // Output lots are numbered from the gin number plus a 1-based position in form
                // order, so gin number X gives X-1, X-2 and so on.
                var outNo = $"{batchNo}-{i + 1}";
                // Output lots copy the single owner found above, have no moisture, and link back
                // to this gin through the origin fields.
                var batchId = await conn.ExecuteScalarAsync<long>(
                    """
                    INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, owner_kind, owner_party_id, agency_id,
                        season_id, moisture_bp, created_at_utc)
                    VALUES (@b, @lotNo, @ItemId, @variety, 'GINNING', @id, @ownerKind, @ownerParty, @ownerAgency, @season, NULL, @now) RETURNING id
                    """, new {
                        b = s.BranchId, lotNo = outNo, o.ItemId, variety = singleInputVariety, id,
                        ownerKind, ownerParty, ownerAgency, season = seasonIdForLot, now
                    }, tx);

                // output_batch_id ties the line to the new lot. EnsureOutputsUnusedAsync and
                // RemoveStockAsync rely on it.
                await conn.ExecuteAsync(
                    "INSERT INTO ginning_outputs (ginning_batch_id, item_id, variety_id, godown_id, qty_g, bags, output_batch_id) VALUES (@id, @ItemId, @variety, @GodownId, @g, @Bags, @batchId)",
                    new { id, o.ItemId, variety = singleInputVariety, o.GodownId, g = outputG[i], o.Bags, batchId }, tx);

                // The receipt takes outputValues[i]. For example, outputs of 600 kg and 300 kg
                // share the total input value 2:1, whatever the loss.
                await conn.ExecuteAsync(
                    """
                    INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
                        doc_type, doc_id, doc_no, created_by, created_at_utc)
                    VALUES (@b, @fyId, @date, @GodownId, @ItemId, @variety, @batchId, @g, @Bags, @value, 'GINNING', @id, @no, @user, @now)
                    """, new {
                        b = s.BranchId, fyId, date = batchDate, o.GodownId, o.ItemId,
                        variety = singleInputVariety, batchId, g = outputG[i], o.Bags,
                        value = outputValues[i], id, no = batchNo, user = s.UserId, now
                    }, tx);

                // every output lot is a child of each sysalor lot ginned
                foreach (var grp in inputs.GroupBy(l => l.BatchId))
                    await conn.ExecuteAsync(
                        "INSERT INTO batch_lineage (child_batch_id, parent_batch_id, parent_qty_g) VALUES (@batchId, @parent, @g)",
                        new { batchId, parent = grp.Key, g = grp.Sum(l => l.G) }, tx);
            }

            // Runs after all out movements are written and before commit, over the input lots
            // only, so a failure here leaves nothing committed.
            await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, inputs.Select(l => l.BatchId));
            await uow.CommitAsync();

            // The record is reloaded on a fresh connection after commit, so the result reflects
            // the stored rows. The ! relies on the just-committed id existing.
            await using var readConn = await _db.OpenAsync();
            return (await LoadAsync(readConn, null, id))!;
        }
        finally { await uow.DisposeAsync(); }
    }

    // ==================== Cancel ====================

    public virtual async Task CancelAsync(SessionInfo s, long id, string reason)
    {
        DocHelpers.Require(s, CancelPermission);
        // The reason check comes before any transaction is begun.
        DocHelpers.RequireReason(reason);

        var uow = await UnitOfWork.BeginAsync(_db);
        try
        {
            var conn = uow.Connection; var tx = uow.Transaction;
            var head = await conn.QuerySingleOrDefaultAsync<(string Status, long BranchId)>(
                "SELECT status, branch_id FROM ginning_batches WHERE id = @id", new { id }, tx);
            if (head == default || head.BranchId != s.BranchId) throw new BusinessRuleException("Ginning batch not found.");
            // Only POSTED batches can be cancelled, so a repeat cancel fails here.
            if (head.Status != "POSTED") throw new BusinessRuleException("This batch is already cancelled.");

            // Same order as an edit: refuse if another document used an output lot, and only then
            // remove stock.
            await EnsureOutputsUnusedAsync(conn, tx, id);
            // deleteLines false removes only the movements. The lines, lineage and output lots
            // stay, so the cancelled batch still loads with its detail.
            await RemoveStockAsync(conn, tx, id, deleteLines: false);

            // row_version is bumped along with the status, so a form opened before the cancel
            // fails its version check.
            await conn.ExecuteAsync(
                "UPDATE ginning_batches SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
                new { reason, user = s.UserId, now = DbFormat.Utc(_clock.UtcNow), id }, tx);
            // The reason is passed to the audit, with no before or after snapshot.
            await _audit.WriteAsync(uow, s.UserId, "ginning_batches", id, "CANCEL", null, null, reason);
            await uow.CommitAsync();
        }
        finally { await uow.DisposeAsync(); }
    }

    // ==================== Shared safety: outputs must not already be reused ====================

    private static async Task EnsureOutputsUnusedAsync(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx, long id)
    {
        // Any movement on one of this gin's output lots whose document is not this gin counts as
        // use. The first match names the lot and that document in the message.
        var used = await c.QueryFirstOrDefaultAsync<(string? BatchNo, string? DocNo)>(
            """
            SELECT b.batch_no, m.doc_no FROM ginning_outputs go JOIN stock_batches b ON b.id = go.output_batch_id
            JOIN stock_movements m ON m.batch_id = go.output_batch_id
            WHERE go.ginning_batch_id = @id AND NOT (m.doc_type = 'GINNING' AND m.doc_id = @id)
            """, new { id }, tx);
        // A default tuple, with both fields null, means no such movement was found.
        if (used != default)
            throw new BusinessRuleException($"Output lot {used.BatchNo} has already been used in {used.DocNo}. Reverse that entry first.");
    }

    /// <summary>
    /// Shared by edit and cancel; the caller supplies the transaction and has already run
    /// EnsureOutputsUnusedAsync.
    /// </summary>
    private static async Task RemoveStockAsync(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction tx, long id, bool deleteLines)
    {
        // This removes both the sysalor consumption (out) rows and the output receipt (in) rows of
        // this gin.
        await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'GINNING' AND doc_id = @id", new { id }, tx);
        // Cancel stops here, leaving every other row in place.
        if (!deleteLines) return;

        // Read before ginning_outputs is deleted, because that table is the only link here from
        // the gin to its output lots.
        var outputLots = (await c.QueryAsync<long>(
            "SELECT output_batch_id FROM ginning_outputs WHERE ginning_batch_id = @id AND output_batch_id IS NOT NULL",
            new { id }, tx)).ToList();
        // Lineage and output lines refer to the output lots, so they go before the lots themselves.
        await c.ExecuteAsync("DELETE FROM batch_lineage WHERE child_batch_id IN @outputLots", new { outputLots }, tx);
        await c.ExecuteAsync("DELETE FROM ginning_outputs WHERE ginning_batch_id = @id", new { id }, tx);
        // Input lines point at the sysalor lots, which are kept; only the output lots are deleted
        // next.
        await c.ExecuteAsync("DELETE FROM ginning_inputs WHERE ginning_batch_id = @id", new { id }, tx);
        await c.ExecuteAsync("DELETE FROM stock_batches WHERE id IN @outputLots", new { outputLots }, tx);
    }
}
