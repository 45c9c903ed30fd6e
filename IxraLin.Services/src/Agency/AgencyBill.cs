/*
 * Holds an agency bill's header, its computed totals in Calc and the ginning and pressing lines it
 * covers, with two read-only views that convert weights from Calc.
 */
using IxraLin.Domain;
using IxraLin.Services.JobWork;

namespace IxraLin.Services.Agency;

/// <summary>
/// Agency bill: header, computed totals and the ginning and pressing lines it covers.
/// </summary>
public sealed record AgencyBill(
    long     Id,
    string   BillNo,
    string   BillDate,
    long     AgencyId,
    string   AgencyName,
    string   PartyName,
    string   PartyGstin,
    decimal  GinningRatePerQtl,
    decimal  PressingRatePerBale,
    decimal  GstPercent,
    string   OtherNote,
    string   DeductionNote,
    decimal  SeedRatePerQtl,
    string   SeedLotNo,
    AgencyBillCalcResult Calc,
    string   Status,
    string   Remarks,
    string   CancelReason,
    IReadOnlyList<UnbilledAgencyGinning> Ginning,
    IReadOnlyList<UnbilledPressing> Pressings)
{
    /// <summary>
    /// Derived on each read from Calc.SysalorG through Weight, so it always matches the stored
    /// totals.
    /// </summary>
    public decimal SysalorQtl => new Weight(Calc.SysalorG).Quintals;
    /// <summary>
    /// Likewise reads Calc.SeedG through Weight, giving kilograms.
    /// </summary>
    public decimal SeedKg => new Weight(Calc.SeedG).Kg;
}
