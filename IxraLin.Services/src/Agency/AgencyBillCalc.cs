using IxraLin.Domain;
using IxraLin.Services.JobWork;

namespace IxraLin.Services.Agency;

/// <summary>
/// Agency bill total: the agency's own bill to the trader.
/// Sums ginning + pressing bales + OTHER at the agency rates (reusing the bill
/// arithmetic) − the pre-filled deduction (value of lint/seed removed) − the
/// sysalor-seed issued.
/// </summary>
public static class AgencyBillCalc
{
    public static AgencyBillCalcResult Compute(
        long sysalorG, long lintG, int bales,
        long ginningRateP, long pressingRateP, long otherP, int gstBp, bool interState,
        long deductionP, long seedG, long seedRateP)
    {
        // Lint weight is not passed on; it is only carried into the result.
        var b = JobBillCalc.Compute(sysalorG, bales, ginningRateP, pressingRateP, otherP, gstBp, interState, seedG, seedRateP);
        // Seed and deduction come off after GST, so neither lowers the tax.
        long gross = b.TaxableP + b.CgstP + b.SgstP + b.IgstP - b.SeedP - deductionP;
        long total = new Money(gross).RoundToRupee().Paise;

        // Round-off is total minus gross, negative when rounded down.
        return new AgencyBillCalcResult(
            sysalorG, lintG, bales,
            b.GinningP, b.PressingP, b.OtherP, b.TaxableP, interState,
            b.CgstP, b.SgstP, b.IgstP, deductionP,
            b.SeedG, b.SeedP, total - gross, total);
    }
}
