namespace IxraLin.Services.Reports;

/// <summary>Column kinds of the generic report engine.</summary>
public enum ColKind
{
    Text, Date, Int, Kg, Qtl, Money, Percent
}

/// <summary>Filter parameters a report may bind — each rendered by the shared filter bar.</summary>
[Flags]
public enum ReportParams
{
    /// <summary>
    /// The values are distinct bits so a report can bind several at once. For example, DateRange |
    /// Account = 5.
    /// </summary>
    None = 0,
    DateRange = 1,
    AsOn = 2,
    /// <summary>Party or staff — the accounts that can have a ledger (debtors, creditors, partners…).</summary>
    Account = 4,
    /// <summary>Agricultural season (sysalor arrivals &amp; procurement).</summary>
    Season = 8
}
