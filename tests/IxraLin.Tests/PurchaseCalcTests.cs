using IxraLin.Services.Purchase;

namespace IxraLin.Tests;

public class PurchaseCalcTests
{
    [Fact]
    public void Moisture_over_the_limit_cuts_the_weight_and_the_bill_rounds_to_the_rupee()
    {
        // 10,000 kg gross, 100 bags of 1 kg; 12 % moisture against an 8 % limit at 1 kg per quintal per
        // percent; ₹7,000/qtl, ₹500 quality cut, ₹1,000.50 hamali, 1 % brokerage.
        var input = new SysalorPurchaseInput(0, 0, null, 1, 2, 1, 1, null, null, 100, 10_000m, 1m, 12m, 7_000m, 500m,
            Hamali: 1_000.50m, BrokerCommissionPercent: 1m);

        var r = SysalorCalc.Compute(SysalorPurchaseService.ToCalcInput(input, 10_000_000, "WEIGHT", 800, 1_000, 0));

        Assert.Equal(100_000, r.BagDeductionG);           // 100 × 1 kg
        Assert.Equal(400, r.ExcessMoistureBp);            // 12 % − 8 %
        Assert.Equal(396_000, r.MoistureDeductionG);      // 9,900 kg × 4 × 1 kg per quintal
        Assert.Equal(9_504_000, r.NetG);
        Assert.Equal(66_528_000, r.AmountP);              // 95.04 qtl × ₹7,000
        Assert.Equal(50, r.RoundOffP);                    // ₹663,779.50 up to ₹663,780
        Assert.Equal(66_378_000, r.PayableP);
        Assert.Equal(665_280, r.BrokerCommissionP);       // 1 % of the amount
    }
}
