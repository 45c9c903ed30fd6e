namespace IxraLin.Services.Purchase;

/// <summary>What is entered for one purchase (head document), before it is saved.</summary>
public sealed record SysalorPurchaseInput(
    long Id, 
    long RowVersion, 
    long? WeighmentId,
    long SupplierId, 
    long? BrokerId, 
    long GodownId, 
    long ItemId, 
    long? VarietyId, 
    long? GradeId,
    int Bags, 
    decimal GrossKg, 
    decimal BagTareKg, 
    decimal? MoisturePercent, 
    decimal RatePerQtl, 
    decimal QualityDeduction,
    decimal Hamali = 0, 
    decimal Transport = 0, 
    decimal OtherCharges = 0, 
    string? OtherChargesNote = null, 
    decimal BrokerCommissionPercent = 0,
    decimal Advance = 0, 
    long? AdvanceAccountId = null, 
    string? Remarks = null);
