namespace IxraLin.Services.Reports;

/// <summary>One report of the catalog and who may run it.</summary>
public sealed record ReportDefinition(string Key, string Group, string Title, ReportParams Params, string Permission, string Description);

/// <summary>A column of a report; a Field starting with '+' or '-' is summed with that sign.</summary>
public sealed record ReportColumn(string Header, string Field, ColKind Kind, bool Total = false)
{
    public bool IsNumeric => Kind is ColKind.Int or ColKind.Kg or ColKind.Qtl or ColKind.Money or ColKind.Percent;
}

/// <summary>The filters a report is run with.</summary>
public sealed record ReportRequest(DateOnly From, DateOnly To, DateOnly AsOn, long? AccountId = null, long? SeasonId = null);

public sealed record ReportResult(string Title, string Subtitle, IReadOnlyList<ReportColumn> Columns, IReadOnlyList<object?[]> Rows,
    object?[]? Totals, IReadOnlyList<string> Notes);
