/*
 * Turns the definitions from MasterCatalog into SQL over one table per master, limited by Scope to
 * the session's company or branch. Reads go through SelectSql, which adds each child table's picks
 * as a comma-joined column, and ToScreen turns stored whole units back into kg, percent, rupees,
 * booleans and pick arrays. SaveAsync runs the other way: each field is blanked, auto-coded,
 * validated and converted by ToDb, OnSaving may adjust the row, then one insert or update and the
 * child picks are written inside one UnitOfWork committed at the end. ListAsync resolves Lookup
 * fields through LookupAsync so the grid shows names, not ids.
 */
using System.Data;
using System.Globalization;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Remote;

namespace IxraLin.Services.Masters;

/// <summary>One entry of a master picker.</summary>
public sealed record LookupItem(long Id, string Display, bool IsActive = true);

/// <summary>A master row as entered: values by column, in the units the screen shows (kg, %, rupees).</summary>
public sealed class MasterRecord
{
    /// <summary>
    /// Zero or less means a new entry; SaveAsync edits only when Id is above zero.
    /// </summary>
    public long Id { get; set; }
    public Dictionary<string, object?> Values { get; set; } = [];

    public object? this[string column]
    {
        // A column absent from Values reads as null, which SaveAsync treats as left empty.
        get => Values.GetValueOrDefault(column);
        set => Values[column] = value;
    }
}

/// <summary>A row of a master's list: the ShowInList fields as the screen shows them (a choice's label, a lookup's name).</summary>
public sealed record MasterRow(long Id, bool IsActive, IReadOnlyList<string?> Cells);

/// <summary>Lists, adds, edits and deactivates master entries as <see cref="MasterCatalog"/> defines them.</summary>
public class MasterService(SqliteConnectionFactory db, IClock clock)
{
    public virtual async Task<IReadOnlyList<LookupItem>> LookupAsync(string key, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        var (scope, scopeId) = Scope(d, s);
        // SQLite's || joins the two columns, so 'Wheat' and 'W01' show as 'Wheat — W01'; because '
        // — ' || NULL is NULL, COALESCE leaves the name alone when the second column is null.
        var display = d.SecondaryDisplayColumn is { } second
            ? $"{d.DisplayColumn} || COALESCE(' — ' || {second}, '')" : d.DisplayColumn;
        await using var c = await db.OpenAsync();
        // Inactive entries are returned too, marked through IsActive; is_active comes back from
        // SQLite as a 64-bit integer.
        var rows = await c.QueryAsync<(long Id, string Display, long IsActive)>(
            $"SELECT id, {display}, is_active FROM {d.Table} WHERE {scope} = @scopeId ORDER BY {d.SortColumn ?? d.DisplayColumn}", new { scopeId });
        return rows.Select(r => new LookupItem(r.Id, r.Display, r.IsActive == 1)).ToList();
    }

    /// <summary>Every entry of a master, inactive ones too, for the Masters page's grid.</summary>
    public virtual async Task<IReadOnlyList<MasterRow>> ListAsync(string key, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        var (scope, scopeId) = Scope(d, s);
        var shown = d.Fields.Where(f => f.ShowInList).ToList();
        var names = new Dictionary<string, Dictionary<long, string>>();
        // Each referenced master is loaded once, even when several shown fields point to it, into
        // a map from id to display text.
        foreach (var m in shown.Select(f => f.LookupMaster).OfType<string>().Distinct())
            names[m] = (await LookupAsync(m, s)).ToDictionary(i => i.Id, i => i.Display);
        string LabelOf(MasterField f, string code) => f.Options?.FirstOrDefault(o => o.Code == code)?.Label ?? code;
        await using var c = await db.OpenAsync();
        var rows = await c.QueryAsync(SelectSql(d, scope) + $" ORDER BY {d.SortColumn ?? d.DisplayColumn}", new { scopeId });
        // Cells keep the order of the shown fields: picks become their labels joined by ", ", a
        // lookup id its name (null if that master has no such id in scope), a Choice code its
        // label, anything else invariant text; a code with no matching option shows as the code
        // itself.
        return rows.Cast<IDictionary<string, object?>>().Select(r => new MasterRow((long)r["id"]!, (long)r["is_active"]! == 1,
            shown.Select(f => ToScreen(f, r[f.Column]) switch
            {
                null => null,
                string[] picks => string.Join(", ", picks.Select(p => LabelOf(f, p))),
                long id when f.LookupMaster is { } m => names[m].GetValueOrDefault(id),
                string code when f.Kind == FieldKind.Choice => LabelOf(f, code),
                var v => Convert.ToString(v, CultureInfo.InvariantCulture),
            }).ToList())).ToList();
    }

    /// <summary>One entry for editing, in the units the screen shows; a MultiChoice field's picks as an array.</summary>
    public virtual async Task<MasterRecord> GetAsync(string key, long id, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        await using var c = await db.OpenAsync();
        // RowAsync throws "not found" when the id is not in this company or branch.
        var row = await RowAsync(c, null, d, id, s);
        // Every field gets a key, null ones included, so the screen can bind each column.
        return new MasterRecord { Id = id, Values = d.Fields.ToDictionary(f => f.Column, f => ToScreen(f, row[f.Column])) };
    }

    /// <summary>Deactivates an entry, which leaves it out of the pickers, or re-activates it.</summary>
    public virtual async Task SetActiveAsync(string key, long id, bool active, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        var (scope, scopeId) = Scope(d, s);
        await using var c = await db.OpenAsync();
        // The scope condition makes an id of another company or branch update nothing, which is
        // reported as not found.
        if (await c.ExecuteAsync($"UPDATE {d.Table} SET is_active = @active, modified_by = @user, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @id AND {scope} = @scopeId",
                new { active = active ? 1 : 0, user = s.UserId, now = DbFormat.Utc(clock.UtcNow), id, scopeId }) == 0)
            throw new BusinessRuleException("This entry is not found.");
    }

    /// <summary>Adds an entry, or edits it when it has an id, after checking it against its master's fields; returns it with its id.</summary>
    public virtual async Task<MasterRecord> SaveAsync(string key, MasterRecord record, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        var (scope, scopeId) = Scope(d, s);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        // On an edit the stored row is read inside the transaction, and an id outside the scope
        // stops the save here.
        var old = record.Id > 0 ? await RowAsync(c, uow.Transaction, d, record.Id, s) : null;
        var row = new Dictionary<string, object?>();
        string[] picks = [];
        MasterField? multi = null;
        foreach (var f in d.Fields)
        {
            // Values sent by a client arrive as JSON elements; Plain turns them into strings,
            // decimals, booleans or string arrays before any check.
            var v = RpcJson.Plain(record[f.Column]);
            if (v is string text) v = DocHelpers.Blank(text);
            // Five digits, the width of the seeded item codes (I00001…), so auto codes sort with them.
            if (f.Column == "code" && v is null && d.AutoCodePrefix is { } prefix)
                v = prefix + (await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) + 1 FROM {d.Table} WHERE {scope} = @scopeId", new { scopeId }, uow.Transaction)).ToString("00000");
            // An empty array of picks counts as empty, like null.
            if (v is null || v is string[] { Length: 0 })
            {
                if (f.Required) throw new BusinessRuleException($"{f.Label} is required.");
                // An edit clears what was emptied.
                if (old is not null && f.Child is null) row[f.Column] = null;
                continue;
            }
            // Validate sees the value in screen units, before ToDb converts it.
            if (f.Validate?.Invoke(v) is { } error) throw new BusinessRuleException(error);
            if (f.Kind == FieldKind.MultiChoice)
            {
                // A single string is taken as one pick, and each pick must equal an option's code
                // exactly.
                picks = v is string[] many ? many : [v.ToString()!];
                if (picks.FirstOrDefault(p => f.Options?.Any(o => o.Code == p) != true) is { } bad)
                    throw new BusinessRuleException($"{f.Label}: '{bad}' is not one of the choices.");
                multi = f;
                // Picks are not put in the row; they are written to the child table once the
                // parent row has its id.
                continue;
            }
            row[f.Column] = ToDb(f, v);
            // Uniqueness is checked on the converted value, within the scope, leaving out the
            // entry's own id on an edit.
            if (f.Unique && await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {d.Table} WHERE {scope} = @scopeId AND {f.Column} = @v AND id <> @id",
                    new { scopeId, v = row[f.Column], id = record.Id }, uow.Transaction) > 0)
                throw new BusinessRuleException($"{f.Label} '{v}' is already used.");
        }
        // OnSaving runs after every field check, gets the stored row with picks as comma text, and
        // may change the row in stored units before it is written.
        d.OnSaving?.Invoke(new MasterSavingContext(old?.ToDictionary(), row, clock.UtcNow));
        var id = record.Id;
        if (old is null)
        {
            // Scope and creator are set only on an insert, so an edit cannot move an entry to
            // another company or branch.
            row[scope] = scopeId;
            row["created_by"] = s.UserId;
            // The columns are the row's keys, so only fields that had values, plus scope and
            // creator, are inserted; RETURNING gives the id the child rows need.
            id = await c.ExecuteScalarAsync<long>(
                $"INSERT INTO {d.Table} ({string.Join(", ", row.Keys)}) VALUES ({string.Join(", ", row.Keys.Select(k => "@" + k))}) RETURNING id",
                new DynamicParameters(row), uow.Transaction);
        }
        else
        {
            row["modified_by"] = s.UserId;
            row["modified_at_utc"] = DbFormat.Utc(clock.UtcNow);
            var p = new DynamicParameters(row);
            p.AddDynamicParams(new { id, scopeId });
            // On an edit every field without a child table is in the row, converted or null, so
            // the update rewrites each of them.
            await c.ExecuteAsync($"UPDATE {d.Table} SET {string.Join(", ", row.Keys.Select(k => $"{k} = @{k}"))}, row_version = row_version + 1 WHERE id = @id AND {scope} = @scopeId",
                p, uow.Transaction);
            // The picks are replaced by the ones entered.
            foreach (var table in d.Fields.Select(f => f.Child).OfType<ChildTable>())
                await c.ExecuteAsync($"DELETE FROM {table.Table} WHERE {table.ParentKeyColumn} = @id", new { id }, uow.Transaction);
        }
        // Runs for inserts and edits alike, after the parent row exists.
        if (multi?.Child is { } child)
            foreach (var p in picks)
                await c.ExecuteAsync($"INSERT INTO {child.Table} ({child.ParentKeyColumn}, {child.ValueColumn}) VALUES (@id, @p)", new { id, p }, uow.Transaction);
        // Every statement above ran in this one transaction, and it is committed only after all
        // checks passed.
        await uow.CommitAsync();
        // The values returned are the ones entered, in screen units, plus the id; an auto code
        // made above is not among them.
        return new MasterRecord { Id = id, Values = new Dictionary<string, object?>(record.Values) { ["id"] = id } };
    }

    /// <summary>The stored row of an entry of this company or branch, with each MultiChoice field's picks joined by commas.</summary>
    private static async Task<IDictionary<string, object?>> RowAsync(IDbConnection c, IDbTransaction? tx, MasterDefinition d, long id, SessionInfo s)
    {
        var (scope, scopeId) = Scope(d, s);
        // Each field with a child table comes back as one comma-joined text, which ToScreen splits
        // into an array.
        return await c.QuerySingleOrDefaultAsync(SelectSql(d, scope) + " AND t.id = @id", new { scopeId, id }, tx) as IDictionary<string, object?>
            ?? throw new BusinessRuleException("This entry is not found.");
    }

    /// <summary>
    /// Each child-table field becomes a subquery named after the field's column, so the row reads
    /// as if the picks were stored in it; callers append ORDER BY or the id condition.
    /// </summary>
    private static string SelectSql(MasterDefinition d, string scope) =>
        $"SELECT t.*{string.Concat(d.Fields.Where(f => f.Child is not null).Select(f =>
            $", (SELECT group_concat({f.Child!.ValueColumn}) FROM {f.Child.Table} WHERE {f.Child.ParentKeyColumn} = t.id) AS {f.Column}"))} FROM {d.Table} t WHERE t.{scope} = @scopeId";

    /// <summary>
    /// Branch-scoped masters filter on the session's branch, all others on its company.
    /// </summary>
    private static (string Column, long Id) Scope(MasterDefinition d, SessionInfo s) =>
        d.Scope == MasterScope.Branch ? ("branch_id", s.BranchId) : ("company_id", s.CompanyId);

    /// <summary>The value as stored: kg as grams, percent as basis points, rupees as paise, yes/no as 1/0.</summary>
    private static object? ToDb(MasterField f, object v)
    {
        if (f.Kind is FieldKind.Integer or FieldKind.Weight or FieldKind.Money or FieldKind.Percent or FieldKind.Lookup)
        {
            // Going through invariant text accepts a decimal from JSON, a long, or typed text such
            // as "1,200.5", since NumberStyles.Number allows thousands separators.
            if (!decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                throw new BusinessRuleException($"{f.Label} must be a number.");
            // A comparison with a null bound is false, so a missing Min or Max checks nothing;
            // with only Min 0, a value of -1 gives "must be at least 0".
            if (n < f.Min || n > f.Max) throw new BusinessRuleException(f.Max is null ? $"{f.Label} must be at least {f.Min}." : $"{f.Label} must be between {f.Min ?? 0} and {f.Max}.");
            // 2.5 kg is stored as 2500 g and 12.5 % as 1250; Integer and Lookup values are cut to
            // whole numbers by the cast, so 2.9 becomes 2.
            return f.Kind switch
            {
                FieldKind.Weight => Weight.FromKg(n).Grams,
                FieldKind.Money => Money.FromRupees(n).Paise,
                FieldKind.Percent => BasisPoints.FromPercent(n).Value,
                _ => (long)n,
            };
        }
        var text = Convert.ToString(v, CultureInfo.InvariantCulture)!;
        // A checkbox gives true, a typed or wire value "True"/"true"/"1" or the number 1.
        if (f.Kind == FieldKind.Bool) return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1" ? 1 : 0;
        // A MaxLength of zero sets no limit.
        if (f.MaxLength > 0 && text.Length > f.MaxLength) throw new BusinessRuleException($"{f.Label} can have at most {f.MaxLength} characters.");
        if (f.Kind == FieldKind.Choice && f.Options?.Any(o => o.Code == text) != true)
            throw new BusinessRuleException($"{f.Label}: '{text}' is not one of the choices.");
        return text;
    }

    /// <summary>The stored value as the screen shows it, the reverse of <see cref="ToDb"/>.</summary>
    private static object? ToScreen(MasterField f, object? v) => v is null ? null : f.Kind switch
    {
        FieldKind.Weight => new Weight((long)v).Kg,
        FieldKind.Money => new Money((long)v).Rupees,
        FieldKind.Percent => new BasisPoints((int)(long)v).Percent,
        FieldKind.Bool => (long)v == 1,
        FieldKind.MultiChoice => ((string)v).Split(','),
        _ => v,
    };
}
