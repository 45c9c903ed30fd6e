using Dapper;
using IxraLin.Domain;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Masters;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Core;

/// <summary>Rules that every document service applies the same way.</summary>
public static class DocHelpers
{
    public static void Require(SessionInfo s, string permission)
    {
        if (!s.Has(permission)) throw new BusinessRuleException($"You do not have permission for this ({permission}).");
    }

    public static void RequireReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new BusinessRuleException("Enter a reason.");
    }

    public static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>A null id passes; otherwise the row must be an active one of the session's company or branch.</summary>
    public static async Task CheckRefAsync(SqliteConnection c, SqliteTransaction? tx, string table, long? id, SessionInfo s, string label)
    {
        if (id is null) return;
        // Each table is the master of the same key, whose scope says whether it belongs to a branch or the company.
        var branch = MasterCatalog.Get(table).Scope == MasterScope.Branch;
        var ok = await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {table} WHERE id = @id AND {(branch ? "branch_id" : "company_id")} = @scope AND is_active = 1",
            new { id, scope = branch ? s.BranchId : s.CompanyId }, tx);
        if (ok == 0) throw new BusinessRuleException($"{label}: the selected entry is not found or not active.");
    }

    /// <summary>The company's April–March financial year holding the date, opened on first use.</summary>
    public static async Task<(long FyId, string Label)> FyForAsync(SqliteConnection c, SqliteTransaction tx, long companyId, DateOnly date)
    {
        var d = DbFormat.Date(date);
        var fy = await c.QueryFirstOrDefaultAsync<(long Id, string Label)>(
            "SELECT id, label FROM financial_years WHERE company_id = @companyId AND @d BETWEEN start_date AND end_date",
            new { companyId, d }, tx);
        if (fy.Id != 0) return fy;
        var startYear = date.Month >= 4 ? date.Year : date.Year - 1;
        var label = $"{startYear % 100:00}-{(startYear + 1) % 100:00}";
        var id = await c.ExecuteScalarAsync<long>(
            "INSERT INTO financial_years (company_id, label, start_date, end_date) VALUES (@companyId, @label, @start, @end) RETURNING id",
            new { companyId, label, start = DbFormat.Date(new DateOnly(startYear, 4, 1)), end = DbFormat.Date(new DateOnly(startYear + 1, 3, 31)) }, tx);
        return (id, label);
    }

    /// <summary>Shares an integer total over the weights in proportion; the parts add up to the total exactly.</summary>
    public static IReadOnlyList<long> SplitByWeight(long total, IReadOnlyList<long> weights)
    {
        var parts = new long[weights.Count];
        var sum = weights.Sum();
        if (parts.Length == 0) return parts;
        if (sum <= 0) { parts[^1] = total; return parts; }
        long given = 0, cum = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            // Cumulative rounding: each part is the rounded running share less what was given, so
            // no remainder is lost and the last part closes the total.
            cum += weights[i];
            var upTo = (long)Math.Round((decimal)total * cum / sum, MidpointRounding.AwayFromZero);
            parts[i] = upTo - given;
            given = upTo;
        }
        return parts;
    }

    /// <summary>Fails when any of the lots holds less than nothing in any godown after the movements written so far.</summary>
    public static async Task EnsureLotsNotNegativeAsync(SqliteConnection c, SqliteTransaction tx, IEnumerable<long> batchIds)
    {
        foreach (var batchId in batchIds.Distinct())
        {
            // Per godown, so stock taken from one godown is not covered by the lot's stock in another.
            var (no, bal) = await c.QuerySingleAsync<(string No, long Bal)>(
                "SELECT b.batch_no, COALESCE((SELECT MIN(bal) FROM (SELECT SUM(qty_in_g - qty_out_g) AS bal FROM stock_movements WHERE batch_id = b.id GROUP BY godown_id)), 0)\n" +
                "FROM stock_batches b WHERE b.id = @batchId",
                new { batchId }, tx);
            if (bal < 0) throw new BusinessRuleException($"Lot {no} would go below zero by {new Weight(-bal)}.");
        }
    }

    /// <summary>FIFO out of the branch's own unbaled lots of the item, variety and godown, at the lots' average
    /// in-value. Fails unless the whole quantity is held. Returns the lots taken and the grams of each.</summary>
    public static async Task<IReadOnlyList<(long BatchId, long G)>> IssueFifoAsync(SqliteConnection c, SqliteTransaction tx, long branchId, long fyId,
        string date, long godownId, long itemId, long? varietyId, long qtyG, int bags, string docType, long docId, string docNo, long? userId,
        string now, string errorPrefix)
    {
        var lots = (await c.QueryAsync<(long BatchId, long Bal, long InG, long InP)>(
            "SELECT m.batch_id, SUM(m.qty_in_g - m.qty_out_g) AS bal,\n" +
            "       (SELECT SUM(qty_in_g) FROM stock_movements WHERE batch_id = m.batch_id AND qty_in_g > 0),\n" +
            "       (SELECT SUM(value_p) FROM stock_movements WHERE batch_id = m.batch_id AND qty_in_g > 0)\n" +
            "FROM stock_movements m JOIN stock_batches b ON b.id = m.batch_id\n" +
            "WHERE m.branch_id = @branchId AND m.godown_id = @godownId AND m.item_id = @itemId AND m.variety_id IS @varietyId\n" +
            "  AND b.owner_kind = 'OWN' AND b.origin_doc_type <> 'PRESSING'\n" +
            "GROUP BY m.batch_id HAVING bal > 0 ORDER BY m.batch_id",
            new { branchId, godownId, itemId, varietyId }, tx)).ToList();
        var available = lots.Sum(l => l.Bal);
        if (available < qtyG)
        {
            var name = await c.ExecuteScalarAsync<string>("SELECT name FROM items WHERE id = @itemId", new { itemId }, tx);
            throw new BusinessRuleException($"{errorPrefix}only {new Weight(available)} of {name} is in stock in this godown; {new Weight(qtyG)} entered.");
        }
        var takes = new List<(long BatchId, long G, long Value)>();
        var remaining = qtyG;
        foreach (var lot in lots)
        {
            if (remaining == 0) break;
            var take = Math.Min(remaining, lot.Bal);
            takes.Add((lot.BatchId, take, lot.InG > 0 ? (long)Math.Round((decimal)lot.InP * take / lot.InG, MidpointRounding.AwayFromZero) : 0));
            remaining -= take;
        }
        var bagShares = SplitByWeight(bags, takes.Select(t => t.G).ToList());
        for (var i = 0; i < takes.Count; i++)
            await c.ExecuteAsync(
                "INSERT INTO stock_movements (branch_id, fy_id, move_date, godown_id, item_id, variety_id, batch_id, qty_out_g, bags_out, value_p,\n    doc_type, doc_id, doc_no, created_by, created_at_utc)\nVALUES (@branchId, @fyId, @date, @godownId, @itemId, @varietyId, @batchId, @g, @bags, @value, @docType, @docId, @docNo, @userId, @now)",
                new { branchId, fyId, date, godownId, itemId, varietyId, batchId = takes[i].BatchId, g = takes[i].G, bags = bagShares[i], value = takes[i].Value,
                    docType, docId, docNo, userId, now }, tx);
        return takes.Select(t => (t.BatchId, t.G)).ToList();
    }
}
