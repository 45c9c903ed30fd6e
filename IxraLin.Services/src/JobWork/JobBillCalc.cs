/*
 * Computes a job-work bill from weights, rates and a GST rate in basis points. Ginning, pressing
 * and other charges make up the taxable amount. GST is added either as IGST or as equal CGST and
 * SGST. Seed value is then taken off, and the net is rounded to whole rupees.
 */
using IxraLin.Domain;

namespace IxraLin.Services.JobWork;

public sealed record JobBillCalcResult(
    long SysalorG, int Bales, long GinningP, long PressingP, long OtherP, long TaxableP,
    bool InterState, long CgstP, long SgstP, long IgstP,
    long SeedG, long SeedP, long RoundOffP, long NetP)
{
    /// <summary>
    /// Total before the seed deduction and round-off, so NetP equals ChargesP minus SeedP plus
    /// RoundOffP.
    /// </summary>
    public long ChargesP => TaxableP + CgstP + SgstP + IgstP;
}

/// Job-work charge math. GST and round-off are pure Money ops.
/// Pure functions — no I/O, deterministic.
public static class JobBillCalc
{
    public static JobBillCalcResult Compute(
        long sysalorG, int bales, long ginningRateP, long pressingRateP,
        long otherP, int gstBp, bool interState, long seedG, long seedRateP)
    {
        var sysalor = new Weight(sysalorG);
        long ginningP = sysalor.AmountAtRatePerQuintal(new Money(ginningRateP)).Paise;
        long pressingP = bales * pressingRateP;

        var taxable       = new Money(ginningP + pressingP + otherP);
        long cgst = 0, sgst = 0, igst = 0;
        if (interState)
            igst = taxable.Percent(new BasisPoints(gstBp)).Paise;
        else
            cgst = sgst = taxable.MultiplyBy(gstBp / 20_000m).Paise;

        long seedP = new Weight(seedG).AmountAtRatePerQuintal(new Money(seedRateP)).Paise;

        long raw   = taxable.Paise + cgst + sgst + igst - seedP;
        var rupees = new Money(raw).RoundToRupee();
        return new JobBillCalcResult(sysalorG, bales, ginningP, pressingP, otherP, taxable.Paise,
            interState, cgst, sgst, igst, seedG, seedP, rupees.Paise - raw, rupees.Paise);
    }
}
