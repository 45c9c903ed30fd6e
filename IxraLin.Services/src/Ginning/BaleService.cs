/*
 * Records the pressing of loose lint into bales, and later bale moves, as rows in stock_movements,
 * where a lot's stock in a godown is the sum of qty_in_g minus qty_out_g. SaveAsync and
 * SaveOpeningAsync each write a bale_pressings header, one stock_batches lot per bale, the bale
 * rows and an incoming movement per bale; SaveAsync also posts withdrawals from the pressed lint
 * lots and lineage rows. Edits and cancels first call EnsureBalesUnusedAsync and then
 * RemoveStockAsync, so a pressing's movements are rebuilt or dropped only while no other document
 * has touched its bales. TransferAsync and ReweighAsync read a bale's godown, grams and value
 * through CurrentAsync and post their own movements on that bale's lot. Each writing method runs
 * in one UnitOfWork transaction and reaches CommitAsync only after all its checks have passed.
 */
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Ginning;

/// <summary>
/// Lint pressing produces production bales. Reading lint stock and recording the
/// press are one atomic act: withdrawal from the lots, a lint production
/// lot (+ lineage) per physical bale, and the bale rows. Posting raw
/// stock_movements is the same pattern the receipt and transfer-out documents
/// use; the editing document's own movements are excluded from the
/// availability pool so an edit does not fail against the very stock it is
/// about to release. Concrete and virtual — mocked in service tests.
/// </summary>
public class BaleService(SqliteConnectionFactory db, NumberingService numbering, AuditService audit,
    GinningSettingsService ginningSettings, ILicenseGuard license, IClock clock)
{
    /// <summary>
    /// Permission codes passed to DocHelpers.Require: VIEW guards ListAsync, GetAsync, StockAsync
    /// and BalesAsync; CREATE guards both save paths; CANCEL guards CancelAsync; MOVE guards
    /// transfers and re-weighs.
    /// </summary>
    public const string ViewPermission = "BALES.VIEW";
    public const string CreatePermission = "BALES.CREATE";
    public const string CancelPermission = "BALES.CANCEL";
    public const string MovePermission = "BALES.MOVE";
    /// <summary>Heaviest bale accepted; a heavier weight is taken as a typing slip.</summary>
    public const decimal MaxBaleKg = 1000m;

    /// <summary>
    /// Written as doc_type on every pressing movement and as the origin_doc_type of each bale lot;
    /// the same word also appears as a literal inside several SQL strings in this class, so it has
    /// to change together with them.
    /// </summary>
    private const string DocType = "PRESSING";
    /// <summary>
    /// Numbering series keys for the transfer and re-weigh documents, also written as doc_type on
    /// their movements; EnsureBalesUnusedAsync therefore counts these movements as uses of a bale.
    /// </summary>
    private const string TransferDoc = "BALE_TRANSFER";
    private const string ReweighDoc = "BALE_REWEIGH";

    // Bale shaping shared by the stock screen and the bale print:
    // bale ↔ pressing ↔ lot ↔ items/varieties/grades/owner; the balance
    // subquery is bale-scoped. Callers supply their own WHERE.
    private const string BaleSelect =
        """
        SELECT bl.id AS BaleId, bl.bale_no AS BaleNo, p.id AS PressingId, p.press_no AS PressNo, p.press_date AS PressDate, se.name AS SeasonName,
               i.name AS ItemName, v.name AS VarietyName, bl.grade_id AS GradeId, gr.name AS GradeName, b.owner_kind AS OwnerKind, b.owner_party_id AS OwnerPartyId,
               COALESCE(op.name, ag.name, '') AS OwnerName, st.godown_id AS GodownId, g.name AS GodownName, bl.pressed_g AS PressedG,
               COALESCE(st.bal, 0) AS BalG, p.staple_x100 AS Staple, p.mic_x100 AS Mic, p.strength_x100 AS Strength, p.trash_bp AS Trash, p.moisture_bp AS Moisture,
               bl.item_id AS ItemId, bl.variety_id AS VarietyId, b.agency_id AS AgencyId
        FROM bales bl JOIN bale_pressings p ON p.id = bl.pressing_id JOIN stock_batches b ON b.id = bl.batch_id JOIN items i ON i.id = bl.item_id
        LEFT JOIN varieties v ON v.id = bl.variety_id LEFT JOIN grades gr ON gr.id = bl.grade_id LEFT JOIN seasons se ON se.id = bl.season_id
        LEFT JOIN parties op ON op.id = b.owner_party_id LEFT JOIN agencies ag ON ag.id = b.agency_id
        LEFT JOIN (SELECT batch_id, godown_id, SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements WHERE batch_id IN (SELECT batch_id FROM bales WHERE branch_id = @b)
                   GROUP BY batch_id, godown_id HAVING bal > 0) st ON st.batch_id = bl.batch_id
        LEFT JOIN godowns g ON g.id = st.godown_id
        """;

    /// <summary>Loose lint available to press: LINT lots with a positive balance
    /// per lot and godown, bale lots (PRESSING origin) excluded. The editing
    /// pressing's own movements are left out so an edit sees the stock it is
    /// about to release.</summary>
    public virtual async Task<IReadOnlyList<AvailableLintLot>> AvailableLintAsync(SessionInfo s, long editingId = 0)
    {
        await using var conn = await db.OpenAsync();
        // Movements are grouped by lot and godown, so one lot lying in two godowns yields two
        // rows, and HAVING drops pairs whose net is zero or below. With editingId left at 0, the
        // exclusion matches only movements whose doc_id is 0.
        var rows = await conn.QueryAsync<(long BatchId, string BatchNo, long GodownId, string GodownName,
            long ItemId, string ItemName, long? VarietyId, string? VarietyName,
            string OwnerKind, long? OwnerPartyId, long? AgencyId, string OwnerName, long BalG)>(
            new CommandDefinition(
                """
                SELECT m.batch_id, b.batch_no, m.godown_id, g.name, m.item_id, i.name, m.variety_id, v.name,
                       b.owner_kind, b.owner_party_id, b.agency_id, COALESCE(op.name, ag.name, ''),
                       SUM(m.qty_in_g - m.qty_out_g) AS bal
                FROM stock_movements m
                JOIN stock_batches b ON b.id = m.batch_id JOIN godowns g ON g.id = m.godown_id JOIN items i ON i.id = m.item_id
                LEFT JOIN varieties v ON v.id = m.variety_id LEFT JOIN parties op ON op.id = b.owner_party_id LEFT JOIN agencies ag ON ag.id = b.agency_id
                WHERE m.branch_id = @b AND i.category = 'LINT' AND b.origin_doc_type <> 'PRESSING'
                  AND NOT (m.doc_type = 'PRESSING' AND m.doc_id = @editingId)
                GROUP BY m.batch_id, m.godown_id HAVING bal > 0
                ORDER BY b.owner_kind, b.batch_no, g.name
                """,
                new { b = s.BranchId, editingId }));
        // Balances come back in grams and are turned into kg through Weight; the empty string from
        // the owner-name COALESCE becomes null.
        return [.. rows.Select(r => new AvailableLintLot(r.BatchId, r.BatchNo, r.GodownId, r.GodownName,
            r.ItemId, r.ItemName, r.VarietyId, r.VarietyName, r.OwnerKind, r.OwnerPartyId, r.AgencyId,
            r.OwnerName is { Length: > 0 } ? r.OwnerName : null, new Weight(r.BalG).Kg))];
    }

    /// <summary>Lint grade list for the pressing editor — company-shared,
    /// so no branch filter.</summary>
    public virtual async Task<IReadOnlyList<BaleGrade>> GradesAsync(SessionInfo s)
    {
        await using var conn = await db.OpenAsync();
        // Only active LINT grades of the session's company qualify; both save methods accept a
        // bale grade under exactly these three conditions.
        var rows = await conn.QueryAsync<(long Id, string Name)>(new CommandDefinition(
            "SELECT id, name FROM grades WHERE company_id = @cid AND applies_to = 'LINT' AND is_active = 1 ORDER BY name",
            new { cid = s.CompanyId }));
        return [.. rows.Select(g => new BaleGrade(g.Id, g.Name))];
    }

    /// <summary>Preview of the next auto-stamped bale number, without writing.
    /// Manual numbering returns no number; the preview can lose the race
    /// against a concurrent save.</summary>
    public virtual async Task<BaleNumberingInfo> NumberingAsync(SessionInfo s)
    {
        // The numbering mode and the season-reset flag both come from the ginning settings read
        // here.
        var set = await ginningSettings.GetAsync(s);
        if (set.BaleNumbering != "AUTO")
            return new BaleNumberingInfo(set.BaleNumbering, null, set.LintQuality);
        await using var conn = await db.OpenAsync();
        // The season is resolved for today's date; when no season covers it, both id and name are
        // null and FormatBaleNo receives a null season name.
        var (seasonId, seasonName) = await SeasonForAsync(conn, null, s.CompanyId, DbFormat.Date(clock.Today));
        // With BaleResetEachSeason on, the highest posted serial is read only within today's
        // season; otherwise it is read across the whole branch. The excluded pressing id of 0
        // exempts nothing. Example: a highest posted serial of 41 gives a preview serial of 42.
        var nextSerial = await MaxSerialAsync(conn, null, s.BranchId,
            set.BaleResetEachSeason ? seasonId : null, set.BaleResetEachSeason, 0) + 1;
        return new BaleNumberingInfo(set.BaleNumbering,
            set.FormatBaleNo(seasonName, nextSerial), set.LintQuality);
    }

    /// <summary>
    /// Returns the branch's pressings dated from..to inclusive, newest id first, each fully shaped
    /// by LoadAsync, so every pressing costs three more queries on the one open connection.
    /// </summary>
    public virtual async Task<IReadOnlyList<BalePressing>> ListAsync(SessionInfo s, DateOnly from, DateOnly to)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var ids = await conn.QueryAsync<long>(
            "SELECT id FROM bale_pressings WHERE branch_id = @b AND press_date BETWEEN @from AND @to ORDER BY id DESC",
            new { b = s.BranchId, from = DbFormat.Date(from), to = DbFormat.Date(to) });
        var list = new List<BalePressing>();
        // Each id was just read from bale_pressings, so LoadAsync is expected to find it.
        foreach (var id in ids) list.Add((await LoadAsync(conn, null, id))!);
        return list;
    }

    /// <summary>
    /// Loads the pressing first and then compares its branch with the session's; a pressing of
    /// another branch comes back as null, the same as an unknown id.
    /// </summary>
    public virtual async Task<BalePressing?> GetAsync(SessionInfo s, long id)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        var p = await LoadAsync(conn, null, id);
        return p is not null && await conn.ExecuteScalarAsync<long>(
            "SELECT branch_id FROM bale_pressings WHERE id = @id", new { id }) == s.BranchId ? p : null;
    }

    /// <summary>
    /// Turns a stored ×100 or basis-point integer back into a decimal, e.g. 2846 → 28.46; trash and
    /// moisture go through it too, so 350 basis points come back as 3.50 percent.
    /// </summary>
    private static decimal? FromX100(long? v) => v is null ? null : v.Value / 100m;

    /// <summary>Quality ranges checked before storing as integer points (×100 / % basis points).</summary>
    private static void CheckQuality(BalePressingInput r)
    {
        // Each check applies only when the value is given, because null matches none of these
        // patterns, so missing quality passes. Staple, micronaire and strength must be above zero;
        // trash and moisture may be zero.
        if (r.StapleMm is <= 0 or > 60m) throw new BusinessRuleException("Staple length must be between 0 and 60 mm.");
        if (r.Micronaire is <= 0 or > 10m) throw new BusinessRuleException("Micronaire must be between 0 and 10.");
        if (r.StrengthGtex is <= 0 or > 100m) throw new BusinessRuleException("Strength must be between 0 and 100 g/tex.");
        if (r.TrashPercent is < 0 or > 50m) throw new BusinessRuleException("Trash must be between 0 and 50 %.");
        if (r.MoisturePercent is < 0 or > 50m) throw new BusinessRuleException("Moisture must be between 0 and 50 %.");
    }

    /// <summary>
    /// Scales by 100 and rounds half away from zero before casting to long, e.g. 28.455 mm → 2845.5
    /// → 2846; null stays null.
    /// </summary>
    private static long? ToX100(decimal? v) => v is null ? null : (long)Math.Round(v.Value * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Saves a new or edited pressing: validates the lint lots and bales,
    /// withdraws the lint from its lots at their pooled average value, and gives
    /// each bale its own lot, incoming movement and lineage.</summary>
    public virtual async Task<BalePressing> SaveAsync(SessionInfo s, BalePressingInput r)
    {
        // Permission and licence are checked before the input is examined and before any
        // connection is opened.
        DocHelpers.Require(s, CreatePermission);
        license.EnsureTransactionsAllowed();
        // These checks need no database: both lists must be non-empty, every weight positive and
        // no bale above MaxBaleKg.
        if (r.Inputs.Count == 0) throw new BusinessRuleException("Add the lint lot(s) pressed.");
        if (r.Bales.Count == 0) throw new BusinessRuleException("Enter the bales (weight of each bale).");
        if (r.Inputs.Any(i => i.Kg <= 0)) throw new BusinessRuleException("Lint quantities must be more than zero.");
        if (r.Bales.Any(b => b.Kg <= 0)) throw new BusinessRuleException("Every bale needs its weight (more than zero).");
        // Only the first overweight bale is named in the message, with its weight shown to at most
        // three decimals.
        if (r.Bales.FirstOrDefault(b => b.Kg > MaxBaleKg) is { } heavy)
            throw new BusinessRuleException($"A bale of {heavy.Kg:0.###} kg is too heavy. " +
                $"Check the weight (up to {MaxBaleKg:0} kg).");
        // A lot is keyed by lot plus godown, so the same lot taken from two godowns is allowed as
        // two inputs; only a repeated pair is refused, because each pair's balance is checked on
        // its own below.
        if (r.Inputs.GroupBy(i => (i.BatchId, i.GodownId)).Any(g => g.Count() > 1))
            throw new BusinessRuleException("The same lint lot is added twice. Enter it once with the total quantity.");
        CheckQuality(r);
        var settings = await ginningSettings.GetAsync(s);
        var auto = settings.BaleNumbering == "AUTO";
        // Typed bale numbers go through DocHelpers.Blank; a null result is treated below as "no
        // number typed", which under AUTO means the bale will be stamped.
        var balesIn = r.Bales.Select(b => DocHelpers.Blank(b.BaleNo)).ToList();
        // In manual mode every bale must carry a typed number, since nothing will be stamped for
        // it.
        if (!auto && balesIn.Any(n => n is null))
            throw new BusinessRuleException("Enter the bale number of every bale (Settings → Ginning: bale numbers are typed by hand).");
        // Duplicates are found ignoring case, matching the NOCASE comparison BaleNoUsedAsync makes
        // against stored bales, so "a12" and "A12" count as one number.
        if (balesIn.Where(n => n is not null).GroupBy(n => n!, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } dup)
            throw new BusinessRuleException($"Bale number {dup.Key} is entered twice.");
        if (balesIn.FirstOrDefault(n => n is { Length: > 30 }) is { } longNo)
            throw new BusinessRuleException($"Bale number {longNo} is too long (up to 30 characters).");
        // Weights become integer grams once here; pressQtys keeps the order of r.Inputs and
        // baleQtys the order of r.Bales, and both lists feed the sum check, the balance checks,
        // the header totals and the per-bale rows.
        var pressQtys = r.Inputs.Select(i => Weight.FromKg(i.Kg).Grams).ToList();
        var baleQtys = r.Bales.Select(b => Weight.FromKg(b.Kg).Grams).ToList();
        // Bales may weigh less than the lint taken but never more; the whole withdrawn value is
        // still spread over the bales. Example: three bales of 170 kg, 510 kg in all, against 500
        // kg of lint are refused.
        if (baleQtys.Sum() > pressQtys.Sum())
            throw new BusinessRuleException($"Bales weigh {new Weight(baleQtys.Sum())}, more than the lint taken ({new Weight(pressQtys.Sum())}). Add the lint lot or correct the weights.");
        // Every later read and write shares this transaction, and CommitAsync is reached only
        // after all the checks that follow have passed.
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection; var tx = uow.Transaction;
        // The press, shift and bale godown references are checked through
        // DocHelpers.CheckRefAsync, with the label that its message uses.
        await DocHelpers.CheckRefAsync(conn, tx, "machines", r.MachineId, s, "Press");
        await DocHelpers.CheckRefAsync(conn, tx, "shifts", r.ShiftId, s, "Shift");
        await DocHelpers.CheckRefAsync(conn, tx, "godowns", r.GodownId, s, "Bale godown");
        // Each distinct non-null grade is checked once; a grade that belongs to another company,
        // is not for LINT or is inactive gives the same error, because is_active then reads as
        // null or 0.
        foreach (var gradeId in r.Bales.Select(b => b.GradeId).Where(g => g is not null).Distinct())
        {
            var gradeActive = await conn.ExecuteScalarAsync<long?>(
                "SELECT is_active FROM grades WHERE id = @gradeId AND company_id = @cid AND applies_to = 'LINT'",
                new { gradeId, cid = s.CompanyId }, tx);
            if (gradeActive is not 1) throw new BusinessRuleException("Grade: the selected bale grade was not found or is inactive.");
        }
        // Availability and the one-owner rule are checked per input.
        var inputRows = new List<(long BatchId, long ItemId, long? VarietyId, string BatchNo, long G, long Value)>();
        (string Kind, long? PartyId, long? AgencyId)? partner = null;
        // One pass per input both validates it and prepares its withdrawal: the lot must belong to
        // this branch, be loose lint, share the first lot's owner and item, and hold enough stock
        // in its godown.
        for (var idx = 0; idx < r.Inputs.Count; idx++)
        {
            var inp = r.Inputs[idx];
            await DocHelpers.CheckRefAsync(conn, tx, "godowns", inp.GodownId, s, "Godown");
            var batch = await conn.QuerySingleOrDefaultAsync<(long ItemId, long? VarietyId, string BatchNo, string Category, string OriginDocType, string OwnerKind, long? OwnerPartyId, long? AgencyId)>(
                """
                SELECT b.item_id, b.variety_id, b.batch_no, it.category, b.origin_doc_type, b.owner_kind, b.owner_party_id, b.agency_id
                FROM stock_batches b JOIN items it ON it.id = b.item_id WHERE b.id = @BatchId AND b.branch_id = @br
                """, new { inp.BatchId, br = s.BranchId }, tx);
            // QuerySingleOrDefault gives an all-default tuple when this branch has no lot with
            // that id, so that shape means not found.
            if (batch is { ItemId: 0, VarietyId: null, BatchNo: null, Category: null, OriginDocType: null, OwnerKind: null, OwnerPartyId: null, AgencyId: null })
                throw new BusinessRuleException("Lint lot not found.");
            // Bale lots come from a pressing and are not loose lint.
            if (batch.Category != "LINT" || batch.OriginDocType == DocType)
                throw new BusinessRuleException($"Lot {batch.BatchNo} is not loose lint.");
            // The owner is the triple of kind, party and agency; the first input fixes it through
            // ??= and every later input must match all three parts, nulls included.
            var owner = (batch.OwnerKind, batch.OwnerPartyId, batch.AgencyId);
            partner ??= owner;
            // One owner per pressing: own, job-work and agency lint never share one.
            if (partner != owner) throw new BusinessRuleException(
                $"Lot {batch.BatchNo} belongs to another owner. Press own, job work and agency lint separately " +
                "(one party / agency per pressing).");
            // Only the item has to agree across inputs; varieties may differ, and that decides
            // below whether the bales carry a variety.
            if (inputRows.Count > 0 && inputRows[0].ItemId != batch.ItemId)
                throw new BusinessRuleException("Press one lint item per pressing.");
            // Returns the balance in this godown, leaving out the edited pressing's own movements,
            // plus the grams and value ever received into the lot across all godowns, which give
            // its average rate. On a new pressing r.Id is 0 and nothing is left out.
            var (balance, pooledG, pooledValue) = await conn.QuerySingleAsync<(long Bal, long In, long Value)>(
                """
                SELECT COALESCE(SUM(qty_in_g - qty_out_g), 0),
                       COALESCE((SELECT SUM(qty_in_g) FROM stock_movements WHERE batch_id = @BatchId AND qty_in_g > 0), 0),
                       COALESCE((SELECT SUM(value_p) FROM stock_movements WHERE batch_id = @BatchId AND qty_in_g > 0), 0)
                FROM stock_movements WHERE batch_id = @BatchId AND godown_id = @GodownId AND NOT (doc_type = 'PRESSING' AND doc_id = @Id)
                """, new { inp.BatchId, inp.GodownId, Id = r.Id }, tx);
            // Each input is checked against the lot's balance in its own godown only, never
            // against the lot's total across godowns.
            if (pressQtys[idx] > balance)
                throw new BusinessRuleException($"Lint lot {batch.BatchNo} has only {new Weight(balance)} in this godown; {new Weight(pressQtys[idx])} entered.");
            // The value withdrawn is the entered grams times the lot's average received value per
            // gram, rounded half away from zero. Example: 200,000 g from a lot that received
            // 1,000,000 g worth 5,000,000 → 200,000 × 5,000,000 / 1,000,000 = 1,000,000. A lot
            // with no received grams gives 0.
            var valueOut = pooledG == 0 ? 0 : (long)Math.Round((decimal)pressQtys[idx] * pooledValue / pooledG, MidpointRounding.AwayFromZero);
            // inputRows keeps the order of r.Inputs, which the withdrawal loop below relies on
            // when it pairs r.Inputs[i] with inputRows[i].
            inputRows.Add((inp.BatchId, batch.ItemId, batch.VarietyId, batch.BatchNo, pressQtys[idx], valueOut));
        }
        // partner is set on the first input and r.Inputs is known to be non-empty, so the
        // null-forgiving access holds.
        var pressingOwner = partner!.Value;
        var ownerKind = pressingOwner.Kind; var ownerParty = pressingOwner.PartyId; var ownerAgency = pressingOwner.AgencyId;
        // One UTC stamp is reused for every row this save writes, so header, lots, bales and
        // movements share the same time.
        var now = DbFormat.Utc(clock.UtcNow);
        // Quality units: staple, micronaire and strength scaled x100; trash and moisture in basis points.
        var quality = new
        {
            staple = ToX100(r.StapleMm), mic = ToX100(r.Micronaire), strength = ToX100(r.StrengthGtex),
            trash = r.TrashPercent is { } trashPct ? BasisPoints.FromPercent(trashPct).Value : (int?)null,
            moisture = r.MoisturePercent is { } moisturePct ? BasisPoints.FromPercent(moisturePct).Value : (int?)null
        };
        // The pressing's bale numbers before the edit, each with its serial (null for a typed
        // number); empty for a new pressing. Keys ignore case, like every other bale-number
        // comparison here.
        var oldBaleNos = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
        long id, fyId;
        string no, date;
        long? seasonId;
        string? seasonName;
        // r.Id of 0 means a new pressing; any other id is an edit of a stored one.
        if (r.Id == 0)
        {
            // A new pressing is dated today, and its financial year, number series and season all
            // follow from that date.
            var today = clock.Today;
            (fyId, var fyLabel) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
            // The series is created on first use with prefix BP/ plus the year label and width 5,
            // before NextAsync takes the next number in the same unit of work.
            await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, DocType, "BP/" + fyLabel + "/", 5);
            no = await numbering.NextAsync(uow, s.BranchId, fyId, DocType);
            date = DbFormat.Date(today);
            (seasonId, seasonName) = await SeasonForAsync(conn, tx, s.CompanyId, date);
            // The header totals are the gram sums of inputs and bales, and the owner fields come
            // from the validated lots rather than from the request.
            id = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO bale_pressings (branch_id, fy_id, season_id, press_no, press_date, shift_id, machine_id, operator_name, godown_id, owner_kind,
                    owner_party_id, agency_id, staple_x100, mic_x100, strength_x100, trash_bp, moisture_bp, input_g, output_g, bale_count, remarks,
                    created_by, created_at_utc)
                VALUES (@b, @fyId, @seasonId, @no, @date, @ShiftId, @MachineId, @op, @GodownId, @ownerKind, @ownerParty, @ownerAgency,
                    @staple, @mic, @strength, @trash, @moisture, @inSum, @outSum, @count, @remarks, @user, @now) RETURNING id
                """,
                new { b = s.BranchId, fyId, seasonId, no, date, r.ShiftId, r.MachineId, op = DocHelpers.Blank(r.OperatorName), r.GodownId,
                    ownerKind, ownerParty, ownerAgency,
                    quality.staple, quality.mic, quality.strength, quality.trash, quality.moisture,
                    inSum = pressQtys.Sum(), outSum = baleQtys.Sum(), count = r.Bales.Count, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);
            // The audit row stores the new number together with the whole request as sent.
            await audit.WriteAsync(uow, s.UserId, "bale_pressings", id, "INSERT", null, new { no, input = r });
        }
        else
        {
            // An edit keeps the stored number, date, financial year and season; only the rest of
            // the header is replaced.
            var cur = await conn.QuerySingleOrDefaultAsync<(string Status, long FyId, string No, string Date, long RowVersion, long BranchId, long? SeasonId, long IsOpening)>(
                "SELECT status, fy_id, press_no, press_date, row_version, branch_id, season_id, is_opening FROM bale_pressings WHERE id = @Id", new { r.Id }, tx);
            // For a missing id cur is all defaults, so IsOpening is 0 and the not-found check on
            // the next line catches it.
            if (cur.IsOpening == 1) throw new BusinessRuleException("Opening bales cannot be edited. Cancel the entry and enter it again.");
            // A FyId of 0 is the shape of a missing row; a pressing of another branch is reported
            // the same way.
            if (cur is not { FyId: > 0 } || cur.BranchId != s.BranchId) throw new BusinessRuleException("Bale pressing not found.");
            if (cur.Status != "POSTED") throw new BusinessRuleException("A cancelled pressing cannot be edited.");
            // The caller's row_version must equal the stored one, and the UPDATE below increments
            // it, so a second save from the same stale copy fails here.
            if (cur.RowVersion != r.RowVersion) throw new BusinessRuleException("This pressing was changed by someone else. Please reload and try again.");
            (id, fyId, no, date, seasonId) = (r.Id, cur.FyId, cur.No, cur.Date, cur.SeasonId);
            // The season name is needed only to format new auto numbers.
            seasonName = seasonId is null ? null : await conn.ExecuteScalarAsync<string>("SELECT name FROM seasons WHERE id = @seasonId", new { seasonId }, tx);
            // An edit is refused once any bale has a movement from another document, since
            // RemoveStockAsync would then delete bale lots that those movements still point to.
            await EnsureBalesUnusedAsync(conn, tx, id);
            // Prior bale numbers and serials, so the edit may keep its own numbers.
            foreach (var (baleNo, serial) in await conn.QueryAsync<(string BaleNo, long? Serial)>(
                "SELECT bale_no, serial FROM bales WHERE pressing_id = @id", new { id }, tx))
                oldBaleNos[baleNo] = serial;
            // The state before the edit is loaded before anything is deleted, so the audit row can
            // hold both before and after.
            var before = await LoadAsync(conn, tx, id);
            // Deletes the pressing's movements, lineage, bales, input lines and bale lots, so the
            // whole document is rebuilt below from the request; the balances read earlier already
            // left these movements out.
            await RemoveStockAsync(conn, tx, id, deleteLines: true);
            await conn.ExecuteAsync(
                """
                UPDATE bale_pressings SET shift_id = @ShiftId, machine_id = @MachineId, operator_name = @op, godown_id = @GodownId, owner_kind = @ownerKind,
                    owner_party_id = @ownerParty, agency_id = @ownerAgency, staple_x100 = @staple, mic_x100 = @mic, strength_x100 = @strength,
                    trash_bp = @trash, moisture_bp = @moisture, input_g = @inSum, output_g = @outSum, bale_count = @count, remarks = @remarks,
                    modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id
                """,
                new { r.ShiftId, r.MachineId, op = DocHelpers.Blank(r.OperatorName), r.GodownId,
                    ownerKind, ownerParty, ownerAgency,
                    quality.staple, quality.mic, quality.strength, quality.trash, quality.moisture,
                    inSum = pressQtys.Sum(), outSum = baleQtys.Sum(), count = r.Bales.Count, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now, id }, tx);
            // The audit row pairs the loaded prior state with the raw request.
            await audit.WriteAsync(uow, s.UserId, "bale_pressings", id, "UPDATE", before, r);
        }
        // Withdrawals from each input's godown at the lot's own pooled avg rate (weighted-avg basis).
        for (var i = 0; i < r.Inputs.Count; i++)
        {
            var inp = r.Inputs[i];
            var row = inputRows[i];
            // Each input gets a line row and an outgoing movement from its own godown, carrying
            // the value worked out in the validation pass.
            await conn.ExecuteAsync(
                "INSERT INTO bale_pressing_inputs (pressing_id, batch_id, godown_id, item_id, variety_id, qty_g) VALUES (@id, @BatchId, @GodownId, @ItemId, @VarietyId, @G)",
                new { id, inp.BatchId, inp.GodownId, row.ItemId, row.VarietyId, row.G }, tx);
            await conn.ExecuteAsync(
                """
                INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, value_p,
                    doc_type, doc_id, doc_no, created_by, created_at_utc)
                VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @BatchId, @G, @Value, 'PRESSING', @id, @no, @user, @now)
                """,
                new { b = s.BranchId, fyId, date, inp.GodownId, row.ItemId, row.VarietyId, inp.BatchId, row.G, row.Value, id, no, user = s.UserId, now }, tx);
        }
        // Serial stamping only happens in AUTO mode; in manual mode maxSerial stays 0 and is never
        // used.
        var reset = settings.BaleResetEachSeason;
        // Starts from the larger of the highest posted serial on other pressings and the highest
        // serial this pressing already held, so a re-save never stamps below its own old serials.
        // Example: others reach 41 and this pressing had 44, so its next new bale gets 45. Max
        // over no serials gives null, hence ?? 0.
        var maxSerial = auto
            ? Math.Max(await MaxSerialAsync(conn, tx, s.BranchId, reset ? seasonId : null, reset, id), oldBaleNos.Values.Max() ?? 0)
            : 0;
        var numbered = new List<(string No, long? Serial)>();
        // Numbers are resolved in bale order, so numbered[i] belongs to r.Bales[i] and
        // baleQtys[i].
        foreach (var n in balesIn)
        {
            if (n is not null)
            {
                // Under AUTO a typed number is accepted only if the pressing already had it before
                // this edit, compared ignoring case; on a new pressing oldBaleNos is empty, so any
                // typed number is refused.
                if (auto && !oldBaleNos.ContainsKey(n))
                    throw new BusinessRuleException($"Bale numbers are automatic (Settings → Ginning). Leave the number of new bale {n} empty.");
                // A kept number keeps its old serial too; in manual mode the serial is null.
                numbered.Add((n, oldBaleNos.TryGetValue(n, out var serial) ? serial : null));
                continue;
            }
            string stamped;
            // Each empty bale takes the next serial, skipping any formatted number that another
            // bale in this request typed or that a posted bale of the branch and season already
            // uses. Example: maxSerial 41 and a posted bale already carrying the text serial 42
            // formats to → 42 is skipped and 43 is stamped.
            do stamped = settings.FormatBaleNo(seasonName, ++maxSerial);
            while (balesIn.Contains(stamped, StringComparer.OrdinalIgnoreCase)
                || await BaleNoUsedAsync(conn, tx, s.BranchId, seasonId, stamped, id) is not null);
            // maxSerial now holds the serial just stamped, so the next empty bale continues after
            // it.
            numbered.Add((stamped, maxSerial));
        }
        // Every number, typed or stamped, is checked against posted bales of other pressings in
        // the same branch and season; this pass is what catches clashes for typed numbers, which
        // the stamping loop never checks.
        foreach (var (baleNo, _) in numbered)
            if (await BaleNoUsedAsync(conn, tx, s.BranchId, seasonId, baleNo, id) is { } used)
                throw new BusinessRuleException($"Bale number {baleNo} is already used in pressing {used}" +
                    (seasonName is null ? "." : $" (season {seasonName})."));
        // All inputs share one item, checked above; the bales take a variety only when every input
        // has the same one, otherwise none.
        var itemId = inputRows[0].ItemId;
        var sameVariety = inputRows.Select(l => l.VarietyId).Distinct().Count() == 1;
        var variety = sameVariety ? inputRows[0].VarietyId : null;
        // The whole withdrawn value is spread over the bales by gram weight through
        // DocHelpers.SplitByWeight, so baleValues[i] matches baleQtys[i].
        var baleValues = DocHelpers.SplitByWeight(inputRows.Sum(l => l.Value), baleQtys);
        for (var i = 0; i < r.Bales.Count; i++)
        {
            var bale = r.Bales[i];
            // Each bale lot is named press number, slash, bale number.
            var lotNo = $"{no}/{numbered[i].No}";
            // The new lot carries origin PRESSING, which AvailableLintAsync and the input check
            // use to keep bale lots out of loose lint; it takes the pressing's owner, season and
            // moisture.
            var batchId = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, owner_kind, owner_party_id, agency_id,
                    season_id, moisture_bp, created_at_utc)
                VALUES (@b, @lotNo, @itemId, @variety, 'PRESSING', @id, @ownerKind, @ownerParty, @ownerAgency, @seasonId, @moisture, @now) RETURNING id
                """,
                new { b = s.BranchId, lotNo, itemId, variety, id,
                      ownerKind, ownerParty, ownerAgency,
                      seasonId, quality.moisture, now }, tx);
            // Line numbers start at 1 in bale order, and LoadAsync and BalesAsync sort on them.
            await conn.ExecuteAsync(
                """
                INSERT INTO bales (branch_id, season_id, pressing_id, line_no, bale_no, serial, item_id, variety_id, grade_id, pressed_g, batch_id)
                VALUES (@b, @seasonId, @id, @line, @baleNo, @serial, @itemId, @variety, @GradeId, @g, @batchId)
                """,
                new { b = s.BranchId, seasonId, id, line = i + 1, baleNo = numbered[i].No, serial = numbered[i].Serial,
                    itemId, variety, bale.GradeId, g = baleQtys[i], batchId }, tx);
            // Every bale enters the pressing's bale godown as one bag at its share of the value,
            // under the same doc_type and doc_id as the withdrawals, so RemoveStockAsync clears
            // both sides together.
            await conn.ExecuteAsync(
                """
                INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,
                    doc_type, doc_id, doc_no, created_by, created_at_utc)
                VALUES (@b, @fyId, @date, @GodownId, @itemId, @variety, @batchId, @g, 1, @value, 'PRESSING', @id, @no, @user, @now)
                """,
                new { b = s.BranchId, fyId, date, r.GodownId, itemId, variety, batchId,
                    g = baleQtys[i], value = baleValues[i], id, no, user = s.UserId, now }, tx);
            // Each bale gets one lineage row per distinct input lot, carrying the total grams
            // taken from that lot by the whole pressing rather than a per-bale share. Example:
            // lots of 300 kg and 200 kg pressed into three bales give six rows, each bale listing
            // 300,000 g and 200,000 g.
            foreach (var parentLot in inputRows.GroupBy(l => l.BatchId))
                await conn.ExecuteAsync(
                    "INSERT INTO batch_lineage (child_batch_id, parent_batch_id, parent_qty_g) VALUES (@batchId, @parent, @g)",
                    new { batchId, parent = parentLot.Key, g = parentLot.Sum(l => l.G) }, tx);
        }
        // DocHelpers.EnsureLotsNotNegativeAsync runs over the input lots after every row is
        // written, still inside the transaction and before the commit.
        await DocHelpers.EnsureLotsNotNegativeAsync(conn, tx, inputRows.Select(l => l.BatchId));
        await uow.CommitAsync();
        // The result is read back on a fresh connection after the commit, so it shows what was
        // stored.
        await using var readConn = await db.OpenAsync();
        return (await LoadAsync(readConn, null, id))!;
    }

    /// <summary>Opening bales: already-made bales entered all at once, no lint
    /// consumed. Own bales are valued at the rate per quintal; job-work bales
    /// carry no value. Each bale gets its own lot and an incoming movement under
    /// a PRESSING row marked as opening.</summary>
    public virtual async Task<BalePressing> SaveOpeningAsync(SessionInfo s, OpeningBalesInput r)
    {
        // Opening bales use no lint, so there are no inputs, no lineage and no owner match; the
        // owner is either own or the given job-work party.
        DocHelpers.Require(s, CreatePermission);
        license.EnsureTransactionsAllowed();
        if (r.Bales.Count == 0) throw new BusinessRuleException("Enter the bales (number and weight of each).");
        // Both weight limits are checked in one test, and unlike SaveAsync the message names no
        // bale.
        if (r.Bales.Any(b => b.Kg <= 0 || b.Kg > MaxBaleKg))
            throw new BusinessRuleException($"Every bale needs its weight (up to {MaxBaleKg:0} kg).");
        if (r.RatePerQtl < 0) throw new BusinessRuleException("The rate cannot be negative.");
        // Own bales need a rate above zero to get a value; job-work bales ignore the rate.
        if (r.JobWorkPartyId is null && r.RatePerQtl == 0)
            throw new BusinessRuleException("Enter the rate per quintal for valuing the own bales.");
        var nos = r.Bales.Select(b => DocHelpers.Blank(b.BaleNo)).ToList();
        // Opening bales are never auto numbered: every bale must be typed, whatever the numbering
        // setting says.
        if (nos.Any(n => n is null)) throw new BusinessRuleException("Enter the bale number of every opening bale.");
        if (nos.Where(n => n is not null).GroupBy(n => n!, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } dup)
            throw new BusinessRuleException($"Bale number {dup.Key} is entered twice.");
        // CheckQuality is reused through a throwaway input that carries this entry's staple and
        // micronaire for the range checks.
        CheckQuality(new BalePressingInput(0, 0, null, null, null, r.GodownId, r.StapleMm, r.Micronaire, null, null, null, null, [], []));
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection; var tx = uow.Transaction;
        await DocHelpers.CheckRefAsync(conn, tx, "godowns", r.GodownId, s, "Godown");
        await DocHelpers.CheckRefAsync(conn, tx, "items", r.ItemId, s, "Item");
        await DocHelpers.CheckRefAsync(conn, tx, "varieties", r.VarietyId, s, "Variety");
        await DocHelpers.CheckRefAsync(conn, tx, "parties", r.JobWorkPartyId, s, "Party");
        // The chosen item's category must be LINT; an item that reads as null fails the same test.
        var category = await conn.ExecuteScalarAsync<string>("SELECT category FROM items WHERE id = @ItemId", new { r.ItemId }, tx);
        if (category != "LINT") throw new BusinessRuleException("Opening bales are lint. Choose the lint item.");
        foreach (var gradeId in r.Bales.Select(b => b.GradeId).Where(g => g is not null).Distinct())
        {
            var gradeActive = await conn.ExecuteScalarAsync<long?>(
                "SELECT is_active FROM grades WHERE id = @gradeId AND company_id = @cid AND applies_to = 'LINT'",
                new { gradeId, cid = s.CompanyId }, tx);
            if (gradeActive is not 1) throw new BusinessRuleException("Grade: the selected bale grade was not found or is inactive.");
        }
        var today = clock.Today;
        // Numbers come from a separate OPENING_BALES series with prefix OB/, yet the row is stored
        // in bale_pressings and its movements carry doc_type PRESSING like any pressing.
        var (fyId, fyLabel) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
        await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, "OPENING_BALES", "OB/" + fyLabel + "/", 5);
        var no = await numbering.NextAsync(uow, s.BranchId, fyId, "OPENING_BALES");
        var date = DbFormat.Date(today);
        var (seasonId, seasonName) = await SeasonForAsync(conn, tx, s.CompanyId, date);
        // Every typed number is checked against posted bales of the branch and season; the
        // excluded pressing id of 0 exempts nothing.
        foreach (var n in nos)
        {
            var usedIn = await BaleNoUsedAsync(conn, tx, s.BranchId, seasonId, n!, 0);
            if (usedIn is not null) throw new BusinessRuleException($"Bale number {n} is already used in " +
                $"{usedIn}{(seasonName is null ? "." : $" (season {seasonName}).")}");
        }
        var qtys = r.Bales.Select(b => Weight.FromKg(b.Kg).Grams).ToList();
        // Without a job-work party the bales are OWN and valued at the rate; with one they are
        // JOBWORK and the rate becomes 0.
        var ownerKind = r.JobWorkPartyId is null ? "OWN" : "JOBWORK";
        var party = r.JobWorkPartyId;
        var rateP = r.JobWorkPartyId is null ? Money.FromRupees(r.RatePerQtl).Paise : 0;
        var now = DbFormat.Utc(clock.UtcNow);
        // Input and output totals are both the bale sum since no lint is taken, and is_opening 1
        // makes SaveAsync refuse later edits.
        var id = await conn.ExecuteScalarAsync<long>(
            "INSERT INTO bale_pressings (branch_id, fy_id, season_id, press_no, press_date, godown_id, owner_kind, owner_party_id, staple_x100, mic_x100,\n" +
            "    input_g, output_g, bale_count, remarks, is_opening, created_by, created_at_utc)\n" +
            "VALUES (@b, @fyId, @seasonId, @no, @date, @GodownId, @ownerKind, @party, @staple, @mic, @sum, @sum, @count, @remarks, 1, @user, @now) RETURNING id",
            new { b = s.BranchId, fyId, seasonId, no, date, r.GodownId, ownerKind, party, staple = ToX100(r.StapleMm), mic = ToX100(r.Micronaire),
                  sum = qtys.Sum(), count = qtys.Count, remarks = DocHelpers.Blank(r.Remarks), user = s.UserId, now }, tx);
        for (var i = 0; i < r.Bales.Count; i++)
        {
            // Lots follow the same press number / bale number naming as pressed bales, and origin
            // PRESSING keeps them out of loose lint.
            var lotNo = $"{no}/{nos[i]}";
            var batchId = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO stock_batches (branch_id, batch_no, item_id, variety_id, origin_doc_type, origin_doc_id, owner_kind, owner_party_id, season_id, created_at_utc)
                VALUES (@b, @lotNo, @ItemId, @VarietyId, 'PRESSING', @id, @ownerKind, @party, @seasonId, @now) RETURNING id
                """,
                new { b = s.BranchId, lotNo, r.ItemId, r.VarietyId, id, ownerKind, party, seasonId, now }, tx);
            // Opening bales get no serial, so they never raise the maximum that auto numbering
            // starts from.
            await conn.ExecuteAsync(
                "INSERT INTO bales (branch_id, season_id, pressing_id, line_no, bale_no, item_id, variety_id, grade_id, pressed_g, batch_id)\n" +
                "VALUES (@b, @seasonId, @id, @line, @baleNo, @ItemId, @VarietyId, @GradeId, @g, @batchId)",
                new { b = s.BranchId, seasonId, id, line = i + 1, baleNo = nos[i], r.ItemId, r.VarietyId, r.Bales[i].GradeId, g = qtys[i], batchId }, tx);
            // Each bale's value is its weight at the rate per quintal through
            // Weight.AmountAtRatePerQuintal; for job work the rate is 0.
            await conn.ExecuteAsync(
                "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_in_g, bags_in, value_p,\n"
                + "    doc_type, doc_id, doc_no, created_by, created_at_utc)\n"
                + "VALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @batchId, @g, 1, @value, 'PRESSING', @id, @no, @user, @now)",
                new { b = s.BranchId, fyId, date, r.GodownId, r.ItemId, r.VarietyId, batchId, g = qtys[i],
                    value = new Weight(qtys[i]).AmountAtRatePerQuintal(new Money(rateP)).Paise, id, no, user = s.UserId, now }, tx);
        }
        await audit.WriteAsync(uow, s.UserId, "bale_pressings", id, "INSERT", null, new { no, opening = true, input = r });
        await uow.CommitAsync();
        await using var readConn = await db.OpenAsync();
        return (await LoadAsync(readConn, null, id))!;
    }

    /// <summary>Cancel a pressing: blocked once any of its bales has been moved,
    /// re-weighed or sold. The pressing's own stock movements are removed; the
    /// bales, lots and lineage are KEPT (CANCELLED) for display.</summary>
    public virtual async Task CancelAsync(SessionInfo s, long id, string? reason)
    {
        // A reason is required before any database work; this path does not check the licence.
        DocHelpers.Require(s, CancelPermission);
        DocHelpers.RequireReason(reason);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection; var tx = uow.Transaction;
        var cur = await conn.QuerySingleOrDefaultAsync<(string Status, long BranchId)>(
            "SELECT status, branch_id FROM bale_pressings WHERE id = @id", new { id }, tx);
        // A missing id gives a null Status; a pressing of another branch is reported as not found
        // too.
        if (cur is not { Status: not null } || cur.BranchId != s.BranchId) throw new BusinessRuleException("Bale pressing not found.");
        if (cur.Status != "POSTED") throw new BusinessRuleException("This pressing is already cancelled.");
        // The same guard as an edit: a bale touched by any other document blocks the cancel.
        await EnsureBalesUnusedAsync(conn, tx, id);
        // With deleteLines false only movements go: the withdrawn lint returns to its lots and the
        // bale lots drop to a zero balance.
        await RemoveStockAsync(conn, tx, id, deleteLines: false);
        // Cancelled bales drop out of MaxSerialAsync and BaleNoUsedAsync, which look only at
        // POSTED bales, so their numbers and serials become free for reuse.
        await conn.ExecuteAsync("UPDATE bales SET status = 'CANCELLED' WHERE pressing_id = @id", new { id }, tx);
        await conn.ExecuteAsync(
            "UPDATE bale_pressings SET status = 'CANCELLED', cancel_reason = @reason, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id",
            new { reason, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id }, tx);
        await audit.WriteAsync(uow, s.UserId, "bale_pressings", id, "CANCEL", null, null, reason);
        await uow.CommitAsync();
    }

    /// <summary>Bales still untouched by any document other than the pressing
    /// itself; the first moved, re-weighed or sold bale is named.</summary>
    private static async Task EnsureBalesUnusedAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, long id)
    {
        // Looks for any movement on a bale lot of this pressing that does not belong to the
        // pressing itself; only the first row found is named.
        var blocker = await c.QueryFirstOrDefaultAsync<(string? BaleNo, string? DocNo)>(
            """
            SELECT bl.bale_no, m.doc_no FROM bales bl JOIN stock_movements m ON m.batch_id = bl.batch_id
            WHERE bl.pressing_id = @id AND NOT (m.doc_type = 'PRESSING' AND m.doc_id = @id)
            """, new { id }, tx);
        // QueryFirstOrDefault yields a tuple of nulls when no row matches, so any non-null part
        // means a blocking movement exists.
        if (blocker.BaleNo is not null || blocker.DocNo is not null)
            throw new BusinessRuleException(
                $"Bale {blocker.BaleNo} has already been moved, re-weighed or sold ({blocker.DocNo}). Reverse that entry first.");
    }

    /// <summary>
    /// Deletes the pressing's own movements, both lint withdrawals and bale receipts; with
    /// deleteLines true it then deletes lineage, bales and input lines, and the bale lots last,
    /// after the rows that point to them.
    /// </summary>
    private static async Task RemoveStockAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, long id, bool deleteLines)
    {
        await c.ExecuteAsync("DELETE FROM stock_movements WHERE doc_type = 'PRESSING' AND doc_id = @id", new { id }, tx);
        if (!deleteLines) return;
        // The lot ids are read from bales before those rows are deleted two steps later.
        var baleLots = (await c.QueryAsync<long>("SELECT batch_id FROM bales WHERE pressing_id = @id", new { id }, tx)).ToList();
        // Dapper expands IN @baleLots into one parameter per id; an empty list matches nothing.
        await c.ExecuteAsync("DELETE FROM batch_lineage WHERE child_batch_id IN @baleLots", new { baleLots }, tx);
        await c.ExecuteAsync("DELETE FROM bales WHERE pressing_id = @id", new { id }, tx);
        await c.ExecuteAsync("DELETE FROM bale_pressing_inputs WHERE pressing_id = @id", new { id }, tx);
        await c.ExecuteAsync("DELETE FROM stock_batches WHERE id IN @baleLots", new { baleLots }, tx);
    }

    /// <summary>Season for an economic date: the active season whose range
    /// covers it, most recent start first; null when none covers it.</summary>
    private static async Task<(long? Id, string? Name)> SeasonForAsync(
        Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, long companyId, string date)
    {
        // Among the company's active seasons whose from_date..to_date covers the date, the one
        // that starts latest wins when ranges overlap.
        var season = await c.QuerySingleOrDefaultAsync<(long Id, string Name)>(
            "SELECT id, name FROM seasons WHERE company_id = @companyId AND is_active = 1 AND @date BETWEEN from_date AND to_date " +
            "ORDER BY from_date DESC LIMIT 1", new { companyId, date }, tx);
        // An all-default tuple means no season covered the date, and it is returned as (null,
        // null) so callers store a null season.
        return season.Id == 0 && season.Name is null ? (null, null) : (season.Id, season.Name);
    }

    /// <summary>Highest auto-stamped bale serial posted in the season/branch;
    /// the editing document is excluded so an edit keeps its own numbers.</summary>
    private static Task<long> MaxSerialAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx,
        long branchId, long? seasonId, bool perSeason, long exceptPressingId) =>
        c.ExecuteScalarAsync<long>(
            "SELECT COALESCE(MAX(serial), 0) FROM bales\nWHERE branch_id = @branchId AND status = 'POSTED' AND serial IS NOT NULL AND pressing_id <> @exceptPressingId\n  AND (@perSeason = 0 OR season_id IS @seasonId)",
            new { branchId, seasonId, perSeason = perSeason ? 1 : 0, exceptPressingId }, tx);

    /// <summary>Whether a bale number (branch + season, case-insensitive) is
    /// taken; the editing document is excluded so it may keep its own numbers.</summary>
    private static Task<string?> BaleNoUsedAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx,
        long branchId, long? seasonId, string baleNo, long exceptPressingId) =>
        c.ExecuteScalarAsync<string?>(
            "SELECT p.press_no FROM bales bl JOIN bale_pressings p ON p.id = bl.pressing_id\nWHERE bl.branch_id = @branchId AND bl.status = 'POSTED' AND COALESCE(bl.season_id, 0) = COALESCE(@seasonId, 0)\n  AND bl.bale_no = @baleNo COLLATE NOCASE AND bl.pressing_id <> @exceptPressingId LIMIT 1",
            new { branchId, seasonId, baleNo, exceptPressingId }, tx);

    /// <summary>Record-form shape: header, input lines and bales
    /// (weights to kg, quality stored x100/bp → decimal).</summary>
    private static async Task<BalePressing?> LoadAsync(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, long id)
    {
        // The header inner-joins its godown and left-joins the rest; the owner name falls back
        // from party to agency to an empty string.
        var head = await c.QuerySingleOrDefaultAsync<(long Id, string PressNo, string PressDate, string? SeasonName,
            long? ShiftId, string? ShiftName, long? MachineId, string? MachineName, string? OperatorName,
            long GodownId, string GodownName, string OwnerKind, string OwnerName,
            long? Staple, long? Mic, long? Strength, long? Trash, long? Moisture,
            long InputG, long OutputG, string Status, string? Remarks, string? CancelReason, long RowVersion, long IsOpening)>(
            """
            SELECT p.id, p.press_no, p.press_date, se.name, p.shift_id, sh.name, p.machine_id, mc.name, p.operator_name, p.godown_id, g.name,
                   p.owner_kind, COALESCE(op.name, ag.name, ''), p.staple_x100, p.mic_x100, p.strength_x100, p.trash_bp, p.moisture_bp,
                   p.input_g, p.output_g, p.status, p.remarks, p.cancel_reason, p.row_version, p.is_opening
            FROM bale_pressings p JOIN godowns g ON g.id = p.godown_id LEFT JOIN machines mc ON mc.id = p.machine_id LEFT JOIN shifts sh ON sh.id = p.shift_id
            LEFT JOIN seasons se ON se.id = p.season_id LEFT JOIN parties op ON op.id = p.owner_party_id LEFT JOIN agencies ag ON ag.id = p.agency_id
            WHERE p.id = @id
            """, new { id }, tx);
        // No row gives the all-default tuple; an Id of 0 with a null press number is taken as not
        // found.
        if (head.Id == 0 && head.PressNo is null) return null;
        var inputs = await c.QueryAsync<(long BatchId, string BatchNo, long GodownId, string GodownName, string ItemName, string? VarietyName, long G)>(
            """
            SELECT pi.batch_id, b.batch_no, pi.godown_id, g.name, i.name, v.name, pi.qty_g
            FROM bale_pressing_inputs pi JOIN stock_batches b ON b.id = pi.batch_id JOIN godowns g ON g.id = pi.godown_id
            JOIN items i ON i.id = pi.item_id LEFT JOIN varieties v ON v.id = pi.variety_id
            WHERE pi.pressing_id = @id ORDER BY pi.id
            """, new { id }, tx);
        var bales = await c.QueryAsync<(long Id, long LineNo, string? BaleNo, long? GradeId, string? GradeName, long G, long BatchId)>(
            """
            SELECT bl.id, bl.line_no, bl.bale_no, bl.grade_id, gr.name, bl.pressed_g, bl.batch_id
            FROM bales bl LEFT JOIN grades gr ON gr.id = bl.grade_id WHERE bl.pressing_id = @id ORDER BY bl.line_no
            """, new { id }, tx);
        // Stored quality integers go back to decimals through FromX100 and gram totals to kg; an
        // empty owner name becomes null.
        return new BalePressing(
            head.Id, head.PressNo, head.PressDate, head.SeasonName, head.ShiftId, head.ShiftName, head.MachineId, head.MachineName, head.OperatorName,
            head.GodownId, head.GodownName, head.OwnerKind, head.OwnerName is { Length: > 0 } ? head.OwnerName : null,
            new BaleQuality(FromX100(head.Staple), FromX100(head.Mic), FromX100(head.Strength), FromX100(head.Trash), FromX100(head.Moisture)),
            new Weight(head.InputG).Kg, new Weight(head.OutputG).Kg,
            head.Status, head.Remarks, head.CancelReason, head.RowVersion,
            [.. inputs.Select(i => new PressingInputRow(i.BatchId, i.BatchNo, i.GodownId, i.GodownName, i.ItemName, i.VarietyName, new Weight(i.G).Kg))],
            [.. bales.Select(b => new BaleRow(b.Id, (int)b.LineNo, b.BaleNo, b.GradeId, b.GradeName, new Weight(b.G).Kg, b.BatchId))],
            IsOpening: head.IsOpening == 1);
    }

    /// <summary>Stock screen: on-hand bales only — positive balance and
    /// POSTED bales, in bale order.</summary>
    public virtual async Task<IReadOnlyList<BaleInfo>> StockAsync(SessionInfo s)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // st.bal > 0 keeps only bales with a positive balance in some godown, so cancelled and
        // used-up bales drop out; the balance subquery is limited to lots of this branch's bales
        // through @b.
        var rows = await conn.QueryAsync<BaleDbRow>(BaleSelect + " WHERE bl.branch_id = @b AND bl.status = 'POSTED' AND st.bal > 0 ORDER BY bl.id", new { b = s.BranchId });
        return [.. rows.Select(r => r.ToInfo())];
    }

    /// <summary>Selected bales with their current stock, in pressing and
    /// line order, balance included.</summary>
    public virtual async Task<IReadOnlyList<BaleInfo>> BalesAsync(SessionInfo s, IReadOnlyList<long> baleIds)
    {
        DocHelpers.Require(s, ViewPermission);
        await using var conn = await db.OpenAsync();
        // Bales are filtered by branch as well as by id, so ids of another branch are left out;
        // cancelled bales are returned with a zero balance and no godown.
        var rows = await conn.QueryAsync<BaleDbRow>(
            BaleSelect + " WHERE bl.branch_id = @b AND bl.id IN @baleIds ORDER BY bl.pressing_id, bl.line_no",
            new { b = s.BranchId, baleIds });
        return [.. rows.Select(r => r.ToInfo())];
    }

    // ── Transfers & Re-weigh ──

    /// <summary>A posted bale's lot, item, current godown and balance (the first
    /// godown holding it) and its remaining value, never below zero.</summary>
    private static async Task<(long BatchId, string BaleNo, long ItemId, long? VarietyId, long FromGodown, long G, long Value)> CurrentAsync(
        Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, SessionInfo s, long baleId)
    {
        // The bale must be POSTED and belong to this branch; a cancelled bale or one of another
        // branch reads as not found.
        var bale = await c.QuerySingleOrDefaultAsync<(long BatchId, string BaleNo, long ItemId, long? VarietyId, string Status)>(
            "SELECT batch_id, bale_no, item_id, variety_id, status FROM bales WHERE id = @baleId AND branch_id = @b", new { baleId, b = s.BranchId }, tx);
        if (bale is not { BatchId: > 0 } || bale.Status != "POSTED") throw new BusinessRuleException("Bale not found.");
        // HAVING bal > 0 makes the grams returned positive, which ReweighAsync relies on when it
        // divides by them.
        var where = await c.QueryAsync<(long GodownId, long Bal)>(
            "SELECT godown_id, SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements WHERE batch_id = @BatchId GROUP BY godown_id HAVING bal > 0", new { bale.BatchId }, tx);
        var rows = where.ToList();
        if (rows.Count == 0) throw new BusinessRuleException($"Bale {bale.BaleNo} is not in stock.");
        // Movements with qty_in_g above zero add their value and all others subtract theirs,
        // across every godown. Example: received at 2,000,000, then a re-weigh loss of 23,529 →
        // 1,976,471.
        var value = await c.ExecuteScalarAsync<long>(
            "SELECT COALESCE(SUM(CASE WHEN qty_in_g > 0 THEN value_p ELSE -value_p END), 0) FROM stock_movements WHERE batch_id = @BatchId", new { bale.BatchId }, tx);
        return (bale.BatchId, bale.BaleNo, bale.ItemId, bale.VarietyId, rows[0].GodownId, rows[0].Bal, Math.Max(0, value));
    }

    /// <summary>Moves whole bales to another godown: an outgoing and an incoming
    /// movement on each bale's own lot, at its current value.</summary>
    public virtual async Task<string> TransferAsync(SessionInfo s, IReadOnlyList<long> baleIds, long toGodownId, string? remarks)
    {
        DocHelpers.Require(s, MovePermission);
        license.EnsureTransactionsAllowed();
        // An empty selection is refused before a transfer number is taken.
        if (baleIds.Count == 0) throw new BusinessRuleException("Select the bales to move.");
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection; var tx = uow.Transaction;
        await DocHelpers.CheckRefAsync(conn, tx, "godowns", toGodownId, s, "Godown");
        var today = clock.Today;
        var (fyId, fyLabel) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
        // The series is created on first use with prefix BT/ plus the year label and width 5.
        await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, TransferDoc, "BT/" + fyLabel + "/", 5);
        var no = await numbering.NextAsync(uow, s.BranchId, fyId, TransferDoc);
        var date = DbFormat.Date(today);
        var now = DbFormat.Utc(clock.UtcNow);
        var id = await conn.ExecuteScalarAsync<long>(
            "INSERT INTO bale_transfers (branch_id, fy_id, transfer_no, transfer_date, to_godown_id, remarks, created_by, created_at_utc) VALUES (@b, @fyId, @no, @date, @toGodownId, @remarks, @user, @now) RETURNING id",
            new { b = s.BranchId, fyId, no, date, toGodownId, remarks = DocHelpers.Blank(remarks), user = s.UserId, now }, tx);
        // Distinct ids keep one bale from being moved twice in one document; each bale is read and
        // moved before the next, all in one transaction.
        foreach (var baleId in baleIds.Distinct())
        {
            var cur = await CurrentAsync(conn, tx, s, baleId);
            // A bale already in the target godown fails the whole transfer, not just that bale.
            if (cur.FromGodown == toGodownId) throw new BusinessRuleException($"Bale {cur.BaleNo} is already in that godown.");
            // The line keeps the source godown and the grams moved, which are the bale's whole
            // balance there.
            await conn.ExecuteAsync("INSERT INTO bale_transfer_lines (transfer_id, bale_id, from_godown_id, qty_g) VALUES (@id, @baleId, @GodownId, @G)", new { id, baleId, GodownId = cur.FromGodown, G = cur.G }, tx);
            // Two movements per bale, out of the source and into the target, each with the same
            // grams, one bag and the same current value, so the lot's total grams and value stay
            // unchanged.
            foreach (var (godown, inFlag) in new[] { (cur.FromGodown, false), (toGodownId, true) })
                await conn.ExecuteAsync(
                    $"INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, {(inFlag ? "qty_in_g, bags_in" : "qty_out_g, bags_out")}, value_p,\n    doc_type, doc_id, doc_no, created_by, created_at_utc)\nVALUES (@b, @fyId, @date, @godown, @ItemId, @VarietyId, @BatchId, @G, 1, @Value, '{TransferDoc}', @id, @no, @user, @now)"
                    , new { b = s.BranchId, fyId, date, godown, cur.ItemId, cur.VarietyId, cur.BatchId, cur.G, cur.Value, id, no, user = s.UserId, now }, tx);
        }
        await audit.WriteAsync(uow, s.UserId, "bale_transfers", id, "INSERT", null, new { no, baleIds, to = toGodownId });
        await uow.CommitAsync();
        return no;
    }

    /// <summary>Re-weighing: the same bale at a new weight. The difference is
    /// posted on the bale's own lot — a loss at the bale's average value, a gain
    /// at no value.</summary>
    public virtual async Task<string> ReweighAsync(SessionInfo s, long baleId, decimal newKg, string? reason)
    {
        DocHelpers.Require(s, MovePermission);
        license.EnsureTransactionsAllowed();
        DocHelpers.RequireReason(reason);
        if (newKg <= 0 || newKg > MaxBaleKg) throw new BusinessRuleException($"Enter the new weight (up to {MaxBaleKg:0} kg).");
        await using var uow = await UnitOfWork.BeginAsync(db);
        var conn = uow.Connection; var tx = uow.Transaction;
        var cur = await CurrentAsync(conn, tx, s, baleId);
        var newG = Weight.FromKg(newKg).Grams;
        // Weights are compared in grams; a new weight equal to the current one is refused, as
        // there would be nothing to post.
        if (newG == cur.G) throw new BusinessRuleException($"Bale {cur.BaleNo} already weighs {new Weight(cur.G)}.");
        var today = clock.Today;
        var (fyId, fyLabel) = await DocHelpers.FyForAsync(conn, tx, s.CompanyId, today);
        await numbering.EnsureSeriesAsync(uow, s.BranchId, fyId, ReweighDoc, "BW/" + fyLabel + "/", 5);
        var no = await numbering.NextAsync(uow, s.BranchId, fyId, ReweighDoc);
        var date = DbFormat.Date(today);
        var now = DbFormat.Utc(clock.UtcNow);
        var id = await conn.ExecuteScalarAsync<long>(
            "INSERT INTO bale_reweighs (branch_id, fy_id, reweigh_no, reweigh_date, bale_id, godown_id, old_g, new_g, reason, created_by, created_at_utc)\n" +
            "VALUES (@b, @fyId, @no, @date, @baleId, @GodownId, @G, @newG, @reason, @user, @now) RETURNING id",
            new { b = s.BranchId, fyId, no, date, baleId, GodownId = cur.FromGodown, G = cur.G, newG, reason = reason!.Trim(), user = s.UserId, now }, tx);
        // diff is the size of the change in grams; isOut says the bale lost weight.
        var diff = Math.Abs(newG - cur.G); var isOut = newG < cur.G;
        // A loss carries value in proportion to the grams lost; a gain is posted at zero value, so
        // the bale's total value stays and its value per gram falls. Example: 170,000 g worth
        // 2,000,000 re-weighed to 168 kg loses 2,000 g → 2,000,000 × 2,000 / 170,000 = 23,529.4 →
        // 23,529.
        var valueD = isOut ? (long)Math.Round(cur.Value * (decimal)diff / cur.G, MidpointRounding.AwayFromZero) : 0L;
        // One movement, out or in by the difference in the bale's current godown; it sets no bag
        // columns, so the bag count is left as it was.
        await conn.ExecuteAsync(
            $"INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, {(isOut ? "qty_out_g" : "qty_in_g")}, value_p,\n    doc_type, doc_id, doc_no, remarks, created_by, created_at_utc)\nVALUES (@b, @fyId, @date, @GodownId, @ItemId, @VarietyId, @BatchId, @diff, @value, '{ReweighDoc}', @id, @no, @reason, @user, @now)", new { b = s.BranchId, fyId, date, GodownId = cur.FromGodown, cur.ItemId, cur.VarietyId, cur.BatchId, diff, value = valueD, id, no, reason = reason!.Trim(), user = s.UserId, now }, tx);
        await audit.WriteAsync(uow, s.UserId, "bale_reweighs", id, "INSERT", null, new { no, baleId, oldG = cur.G, newG }, reason);
        await uow.CommitAsync();
        return no;
    }

    /// <summary>Row shape of <see cref="BaleSelect"/>.</summary>
    private sealed class BaleDbRow
    {
        /// <summary>
        /// Property names match the column aliases in BaleSelect, which is how Dapper maps each
        /// column onto them.
        /// </summary>
        public long BaleId { get; set; }
        public string BaleNo { get; set; } = "";
        public long PressingId { get; set; }
        public string PressNo { get; set; } = "";
        public string PressDate { get; set; } = "";
        public string? SeasonName { get; set; }
        public string ItemName { get; set; } = "";
        public string? VarietyName { get; set; }
        public long? GradeId { get; set; }
        public string? GradeName { get; set; }
        public string OwnerKind { get; set; } = "";
        public long? OwnerPartyId { get; set; }
        public string? OwnerName { get; set; }
        /// <summary>
        /// GodownId and GodownName are null when the bale's lot has no positive balance, because
        /// the stock join then finds no row.
        /// </summary>
        public long? GodownId { get; set; }
        public string? GodownName { get; set; }
        public long PressedG { get; set; }
        /// <summary>
        /// BalG is the COALESCEd balance, 0 when the bale is out of stock.
        /// </summary>
        public long BalG { get; set; }
        /// <summary>
        /// The quality columns hold the stored ×100 and basis-point integers until ToInfo converts
        /// them.
        /// </summary>
        public long? Staple { get; set; }
        public long? Mic { get; set; }
        public long? Strength { get; set; }
        public long? Trash { get; set; }
        public long? Moisture { get; set; }
        public long ItemId { get; set; }
        public long? VarietyId { get; set; }
        public long? AgencyId { get; set; }

        /// <summary>
        /// Converts grams to kg, the stored quality integers to decimals and an empty owner name to
        /// null, the same shaping LoadAsync applies to a pressing.
        /// </summary>
        public BaleInfo ToInfo() => new(BaleId, BaleNo, PressingId, PressNo, PressDate, SeasonName, ItemName, VarietyName,
            GradeId, GradeName, OwnerKind, OwnerPartyId, OwnerName is { Length: > 0 } ? OwnerName : null, GodownId, GodownName,
            new Weight(PressedG).Kg, new Weight(BalG).Kg,
            new BaleQuality(FromX100(Staple), FromX100(Mic), FromX100(Strength), FromX100(Trash), FromX100(Moisture)),
            ItemId, VarietyId, AgencyId);
    }
}
