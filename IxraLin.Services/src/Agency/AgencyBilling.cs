using Dapper;
using IxraLin.Data;
using IxraLin.Domain;

namespace IxraLin.Services.Agency;

public sealed record AgencyUnbilled(
    IReadOnlyList<UnbilledAgencyGinning> Ginning,
    IReadOnlyList<JobWork.UnbilledPressing> Pressings,
    decimal SeedInStockKg,
    string BillingParty);

/// <summary>What the agent has typed in the bill builder. Everything else is derived.</summary>
public sealed record AgencyBillInput(
    long AgencyId,
    IReadOnlyList<long> GinningBatchIds,
    IReadOnlyList<long> PressingIds,
    decimal GinningRatePerQtl,
    decimal PressingRatePerBale,
    decimal OtherCharges,
    string? OtherNote,
    decimal GstPercent,
    decimal Deduction,
    string? DeductionNote,
    decimal SeedKg,
    decimal SeedRatePerQtl,
    string? Remarks);

public sealed record AgencyBillCalcResult(
    long SysalorG,
    long LintG,
    int Bales,
    long GinningP,
    long PressingP,
    long OtherP,
    long TaxableP,
    bool InterState,
    long CgstP,
    long SgstP,
    long IgstP,
    long DeductionP,
    long SeedG,
    long SeedP,
    long RoundOffP,
    long NetP)
{
    /// <summary>
    /// Adds all three tax fields, so deduction, seed value and round-off stay out of this total.
    /// </summary>
    public long ChargesP => TaxableP + CgstP + SgstP + IgstP;
    /// <summary>
    /// Zero sysalor weight gives 0 instead of dividing by zero; e.g. LintG 340000 over SysalorG 1000000
    /// gives 34.00.
    /// </summary>
    public decimal OutturnPercent => SysalorG != 0 ? Math.Round(LintG * 100m / SysalorG, 2) : 0;
}
