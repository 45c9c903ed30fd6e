namespace IxraLin.Services.Purchase;

/// <summary>A sysalor bill in whole units (grams, paise, basis points), as SysalorCalc prices it.</summary>
public sealed record SysalorCalcInput(long GrossG, int Bags, long BagTareG, int? MoistureBp, string MoistureMode, int MoistureLimitBp,
    long MoistureKgPerQtlG, int MoistureRateBp, long RateP, long QualityDeductionP, long HamaliP, long TransportP, long OtherChargesP,
    int BrokerCommissionBp);
