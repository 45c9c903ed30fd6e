namespace IxraLin.Services.Agency;

public sealed record OutturnRow(
    long BatchId,
    string BatchNo,
    string BatchDate,
    long AgencyId,
    string AgencyName,
    decimal SysalorKg,
    decimal LintKg,
    decimal SeedKg,
    decimal GuaranteedPercent,
    string? BillNo)
{
    /// <summary>
    /// Zero sysalor yields 0 rather than dividing by zero.
    /// </summary>
    public decimal LintPercent => SysalorKg == 0 ? 0 : Math.Round(LintKg * 100m / SysalorKg, 2);

    /// <summary>
    /// Example: 1000 kg sysalor at 34% gives 340 kg; 330 kg lint shows 10 short, 0 extra.
    /// </summary>
    public decimal ExpectedKg => Math.Round(SysalorKg * GuaranteedPercent / 100m, 3);

    public decimal ShortKg => Math.Max(0m, ExpectedKg - LintKg);

    public decimal ExtraKg => Math.Max(0m, LintKg - ExpectedKg);

    public string ShortText => ShortKg > 0 ? ShortKg.ToString("#,##0.#") : "";

    public string ExtraText => ExtraKg > 0 ? ExtraKg.ToString("#,##0.#") : "";
}
