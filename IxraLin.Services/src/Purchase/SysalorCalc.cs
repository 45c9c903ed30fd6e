using System;
using IxraLin.Domain;

namespace IxraLin.Services.Purchase;

public sealed record SysalorCalcResult(
    long BagDeductionG,
    int ExcessMoistureBp,
    long MoistureDeductionG,
    long NetG,
    long EffectiveRateP,
    long AmountP,
    long QualityDeductionP,
    long HamaliP,
    long TransportP,
    long OtherChargesP,
    long RoundOffP,
    long PayableP,
    long BrokerCommissionP);

// The pricing pipeline:
//   1. net weight    = gross - bag deduction (bags × bag weight)
//   2. moisture cut  = for moisture above the limit, either a weight cut (kg per quintal)
//                      or a rate cut applied to the per-quintal rate
//   3. amount        = rate per quintal × qty-after-moisture
//   4. payable       = amount − quality dhara − hamali − transport − other charges, rounded
//                      to the rupee (R/O column)
//   + broker commission (off the amount) as a separate accrual line.
public static class SysalorCalc
{
    public static SysalorCalcResult Compute(SysalorCalcInput i)
    {
        if (i.GrossG <= 0) throw new BusinessRuleException("Weight must be more than zero.");
        if (i.Bags < 0 || i.BagTareG < 0) throw new BusinessRuleException("Bags and bag weight cannot be negative.");
        if (i.RateP <= 0) throw new BusinessRuleException("Enter the rate per quintal.");
        if (i.QualityDeductionP < 0 || i.HamaliP < 0 || i.TransportP < 0 || i.OtherChargesP < 0)
            throw new BusinessRuleException("Deductions and charges cannot be negative.");
        if (i.BrokerCommissionBp is < 0 or > 1000)
            throw new BusinessRuleException("Broker commission must be between 0 and 10 %.");
        // The comparison is case-sensitive, so only these exact strings pass.
        if (i.MoistureMode is not ("WEIGHT" or "RATE"))
            throw new BusinessRuleException("Moisture rule is not set. Check Settings → Ginning settings.");

        // checked makes an overflowing bag count × tare throw instead of wrapping.
        var bagDeduction = checked(i.Bags * i.BagTareG);
        var qtyG = i.GrossG - bagDeduction;
        if (qtyG <= 0) throw new BusinessRuleException("Bag weight is more than the total weight. Check the number of bags and bag weight.");

        // A missing moisture reading counts as zero, and readings at or under the limit give zero
        // excess, so neither cuts anything.
        var excess = Math.Max(0, (i.MoistureBp ?? 0) - i.MoistureLimitBp);

        long moistureG = 0;
        var rateP = i.RateP;
        if (i.MoistureMode == "WEIGHT")
        {
            // Grams × basis points × grams-per-quintal, where 10,000,000 is 100 (bp to percent) ×
            // 100,000 (grams per quintal). For example, 1,000,000 g with 200 bp excess at 1,000 g
            // gives 20,000 g, a 20 kg cut.
            moistureG = RoundKg((decimal)qtyG * excess * i.MoistureKgPerQtlG / 10_000_000m);
        }
        else
        {
            // The cut is in basis points of the rate. A MoistureRateBp of 100 with 200 bp excess
            // gives a 200 bp cut, so a 700,000 p rate drops by 14,000 p.
            var cut = (decimal)i.MoistureRateBp * excess / 100m;
            rateP -= (long)Math.Round(i.RateP * cut / 10_000m, MidpointRounding.AwayFromZero);
            if (rateP <= 0) throw new BusinessRuleException("The moisture cut is more than the rate. Check the moisture.");
        }

        var netG = qtyG - moistureG;
        if (netG <= 0) throw new BusinessRuleException("The moisture deduction is more than the weight. Check the moisture.");

        var amountP = new Weight(netG).AmountAtRatePerQuintal(new Money(rateP)).Paise;

        var payable = new Money(amountP - i.QualityDeductionP - i.HamaliP - i.TransportP - i.OtherChargesP);
        if (payable.Paise < 0) throw new BusinessRuleException("Deductions and charges are more than the bill amount.");

        var rounded = payable.RoundToRupee();
        // Kept so that the rounded payable equals payable plus round-off.
        var roundOff = rounded.Paise - payable.Paise;

        // Commission is figured on the amount before deductions and is never taken out of the
        // payable.
        var brokerage = (long)Math.Round((decimal)amountP * i.BrokerCommissionBp / 10_000m, MidpointRounding.AwayFromZero);

        return new SysalorCalcResult(bagDeduction, excess, moistureG, netG, rateP, amountP,
            i.QualityDeductionP, i.HamaliP, i.TransportP, i.OtherChargesP, roundOff, rounded.Paise, brokerage);
    }

    // Grams to whole kg (round-half-up), back in grams.
    private static long RoundKg(decimal grams) =>
        checked((long)Math.Round(grams / 1000m, 0, MidpointRounding.AwayFromZero) * 1000);
}
