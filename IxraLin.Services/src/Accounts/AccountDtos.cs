/*
 * Defines the fixed list of account kind codes with their display labels, and the records that
 * carry accounts and cash or bank vouchers between services and screens. Account records turn
 * their kind code into a label through that list, and add a lookup display text and a cash-or-bank
 * test.
 */
namespace IxraLin.Services.Accounts;

/// <summary>
/// Account kinds, with their display labels.
/// </summary>
public static class AccountKinds
{
    public static readonly IReadOnlyList<(string Code, string Label)> All =
    [
        ("CASH",             "Cash"),
        ("BANK",             "Bank account"),
        ("PARTY",            "Party (supplier / customer)"),
        ("PURCHASE",         "Purchase"),
        ("SALES",            "Sales"),
        ("DUTIES_TAXES",     "Duties & taxes"),
        ("DIRECT_EXPENSE",   "Direct expense (wages, power, hamali)"),
        ("INDIRECT_EXPENSE", "Indirect expense (office, rent)"),
        ("DIRECT_INCOME",    "Direct income"),
        ("INDIRECT_INCOME",  "Indirect income"),
        ("CAPITAL",          "Capital"),
        ("LOAN",             "Loan"),
        ("FIXED_ASSET",      "Fixed asset"),
        ("OTHER",            "Other"),
    ];

    /// <summary>
    /// A failed match yields the default tuple, whose null Label falls back to the code itself. For
    /// example, "XYZ" returns "XYZ". Matching is exact and case-sensitive, so "cash" also returns
    /// "cash".
    /// </summary>
    public static string Label(string kind) =>
        All.FirstOrDefault(k => k.Code == kind).Label ?? kind;
}

public sealed record AccountInfo(
    long    Id,
    string  Name,
    string  Kind,
    long?   PartyId,
    string? SystemKey,
    string? Village,
    string? Phone,
    decimal Opening,
    bool    IsActive,
    long    RowVersion)
{
    /// <summary>Display for lookup widgets: "Name — Village".</summary>
    public string Display => Village is null ? Name : $"{Name} — {Village}";
    /// <summary>
    /// Unknown kind codes show as the raw code.
    /// </summary>
    public string KindText => AccountKinds.Label(Kind);
    /// <summary>
    /// Exact, case-sensitive match, so "Cash" gives false.
    /// </summary>
    public bool IsCashOrBank => Kind is "CASH" or "BANK";
}

// ---------- Cash / bank vouchers -------------------------------------------

public sealed record CashVoucherInput(
    long    Id,
    long    RowVersion,
    string  Type,
    DateOnly Date,
    long    CashAccountId,
    long    PartyAccountId,
    decimal Amount,
    string? Mode,
    string? Reference,
    string? Narration);

/// <summary>
/// Unlike the input record, both account ids are nullable here and the date is text.
/// </summary>
public sealed record VoucherRow(
    long    Id,
    string  VoucherNo,
    string  Date,
    string  Type,
    string  Status,
    long?   CashAccountId,
    long?   PartyAccountId,
    string? Particulars,
    decimal Amount,
    string? Mode,
    string? Reference,
    string? Narration,
    string  SourceDocType,
    long    RowVersion);
