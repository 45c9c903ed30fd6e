using System.Globalization;
using System.Text.Json;
using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Masters;

/// <summary>One entry of a master picker.</summary>
public sealed record LookupItem(long Id, string Display, bool IsActive = true);

/// <summary>A master row as entered: values by column, in the units the screen shows (kg, %, rupees).</summary>
public sealed class MasterRecord
{
    public long Id { get; set; }
    public Dictionary<string, object?> Values { get; set; } = [];

    public object? this[string column]
    {
        get => Values.GetValueOrDefault(column);
        set => Values[column] = value;
    }
}

/// <summary>Lists and adds master entries as <see cref="MasterCatalog"/> defines them.</summary>
public class MasterService(SqliteConnectionFactory db, IClock clock)
{
    public virtual async Task<IReadOnlyList<LookupItem>> LookupAsync(string key, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        var (scope, scopeId) = Scope(d, s);
        var display = d.SecondaryDisplayColumn is { } second
            ? $"{d.DisplayColumn} || COALESCE(' — ' || {second}, '')" : d.DisplayColumn;
        await using var c = await db.OpenAsync();
        var rows = await c.QueryAsync<(long Id, string Display, long IsActive)>(
            $"SELECT id, {display}, is_active FROM {d.Table} WHERE {scope} = @scopeId ORDER BY {d.SortColumn ?? d.DisplayColumn}", new { scopeId });
        return rows.Select(r => new LookupItem(r.Id, r.Display, r.IsActive == 1)).ToList();
    }

    /// <summary>Adds an entry after checking it against its master's fields; returns it with its new id.</summary>
    public virtual async Task<MasterRecord> SaveAsync(string key, MasterRecord record, SessionInfo s)
    {
        var d = MasterCatalog.Get(key);
        var (scope, scopeId) = Scope(d, s);
        await using var uow = await UnitOfWork.BeginAsync(db);
        var c = uow.Connection;
        var row = new Dictionary<string, object?>();
        string[] picks = [];
        MasterField? multi = null;
        foreach (var f in d.Fields)
        {
            var v = Plain(record[f.Column]);
            if (v is string text) v = DocHelpers.Blank(text);
            // Five digits, the width of the seeded item codes (I00001…), so auto codes sort with them.
            if (f.Column == "code" && v is null && d.AutoCodePrefix is { } prefix)
                v = prefix + (await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) + 1 FROM {d.Table} WHERE {scope} = @scopeId", new { scopeId }, uow.Transaction)).ToString("00000");
            if (v is null || v is string[] { Length: 0 })
            {
                if (f.Required) throw new BusinessRuleException($"{f.Label} is required.");
                continue;
            }
            if (f.Validate?.Invoke(v) is { } error) throw new BusinessRuleException(error);
            if (f.Kind == FieldKind.MultiChoice)
            {
                picks = v is string[] many ? many : [v.ToString()!];
                if (picks.FirstOrDefault(p => f.Options?.Any(o => o.Code == p) != true) is { } bad)
                    throw new BusinessRuleException($"{f.Label}: '{bad}' is not one of the choices.");
                multi = f;
                continue;
            }
            row[f.Column] = ToDb(f, v);
            if (f.Unique && await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM {d.Table} WHERE {scope} = @scopeId AND {f.Column} = @v",
                    new { scopeId, v = row[f.Column] }, uow.Transaction) > 0)
                throw new BusinessRuleException($"{f.Label} '{v}' is already used.");
        }
        d.OnSaving?.Invoke(new MasterSavingContext(null, row, clock.UtcNow));
        row[scope] = scopeId;
        row["created_by"] = s.UserId;
        var id = await c.ExecuteScalarAsync<long>(
            $"INSERT INTO {d.Table} ({string.Join(", ", row.Keys)}) VALUES ({string.Join(", ", row.Keys.Select(k => "@" + k))}) RETURNING id",
            new DynamicParameters(row), uow.Transaction);
        if (multi?.Child is { } child)
            foreach (var p in picks)
                await c.ExecuteAsync($"INSERT INTO {child.Table} ({child.ParentKeyColumn}, {child.ValueColumn}) VALUES (@id, @p)", new { id, p }, uow.Transaction);
        await uow.CommitAsync();
        return new MasterRecord { Id = id, Values = new Dictionary<string, object?>(record.Values) { ["id"] = id } };
    }

    private static (string Column, long Id) Scope(MasterDefinition d, SessionInfo s) =>
        d.Scope == MasterScope.Branch ? ("branch_id", s.BranchId) : ("company_id", s.CompanyId);

    /// <summary>The value as stored: kg as grams, percent as basis points, rupees as paise, yes/no as 1/0.</summary>
    private static object? ToDb(MasterField f, object v)
    {
        if (f.Kind is FieldKind.Integer or FieldKind.Weight or FieldKind.Money or FieldKind.Percent or FieldKind.Lookup)
        {
            if (!decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                throw new BusinessRuleException($"{f.Label} must be a number.");
            if (n < f.Min || n > f.Max) throw new BusinessRuleException(f.Max is null ? $"{f.Label} must be at least {f.Min}." : $"{f.Label} must be between {f.Min ?? 0} and {f.Max}.");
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
        if (f.MaxLength > 0 && text.Length > f.MaxLength) throw new BusinessRuleException($"{f.Label} can have at most {f.MaxLength} characters.");
        if (f.Kind == FieldKind.Choice && f.Options?.Any(o => o.Code == text) != true)
            throw new BusinessRuleException($"{f.Label}: '{text}' is not one of the choices.");
        return text;
    }

    // Values that came over the wire arrive as JSON elements.
    private static object? Plain(object? v) => v is not JsonElement e ? v : e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(x => x.ToString()).ToArray(),
        _ => null,
    };
}
