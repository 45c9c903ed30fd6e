namespace IxraLin.Services.Agency;

/// <summary>
/// Same sysalor and lint weights as OutturnRow, without seed or guarantee.
/// </summary>
public sealed record UnbilledAgencyGinning(
    long Id,
    string BatchNo,
    string BatchDate,
    decimal SysalorKg,
    decimal LintKg);
