/*
 * Holds a saved job-work bill: party details, rates, the computed charges, status, and the ginning
 * and pressing entries it covers, with weights taken from the calculation.
 */
using IxraLin.Domain;

namespace IxraLin.Services.JobWork;

public sealed record JobBill(
    long Id, string BillNo, string BillDate,
    long PartyId, string PartyName, string? PartyGstin,
    decimal GinningRatePerQtl, decimal PressingRatePerBale, decimal GstPercent, string? OtherNote,
    decimal SeedRatePerQtl, string? SeedLotNo,
    JobBillCalcResult Calc,
    string Status, string? Remarks, string? CancelReason,
    IReadOnlyList<UnbilledGinning> Ginning, IReadOnlyList<UnbilledPressing> Pressings)
{
    /// <summary>
    /// Converts the sysalor weight in Calc to quintals, and SeedKg converts the seed weight to
    /// kilograms.
    /// </summary>
    public decimal SysalorQtl => new Weight(Calc.SysalorG).Quintals;
    public decimal SeedKg   => new Weight(Calc.SeedG).Kg;
}
