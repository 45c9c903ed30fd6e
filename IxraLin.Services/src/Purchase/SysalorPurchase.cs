/*
 * An immutable record that carries one purchase bill as a flat row: supplier, broker, weighment,
 * godown and item details, bag and moisture weight figures, rate and charge amounts, and a balance
 * computed from two of them.
 */
namespace IxraLin.Services.Purchase;

/// <summary>
/// Positional record, so equality compares every field; broker, weighment, variety, grade and
/// advance account links are nullable, while supplier, godown and item ids are not.
/// </summary>
public sealed record SysalorPurchase(
    long    Id,
    string? BillNo,
    string? BillDate,
    string? Status,
    string? SeasonName,
    long    SupplierId,
    string? SupplierName,
    string? SupplierVillage,
    string? SupplierPhone,
    long?   BrokerId,
    string? BrokerName,
    long?   WeighmentId,
    string? SlipNo,
    string? VehicleNumber,
    long    GodownId,
    string? GodownName,
    long    ItemId,
    string? ItemName,
    long?   VarietyId,
    string? VarietyName,
    long?   GradeId,
    string? GradeName,
    int     Bags,
    long    GrossG,
    long    BagTareG,
    long    BagDeductionG,
    int?    MoistureBp,
    string? MoistureMode,
    int     MoistureLimitBp,
    long    MoistureKgPerQtlG,
    int     MoistureRateBp,
    long    MoistureDeductionG,
    long    NetG,
    long    RateP,
    long    EffectiveRateP,
    long    AmountP,
    long    QualityDeductionP,
    long    HamaliP,
    long    TransportP,
    long    OtherChargesP,
    string? OtherChargesNote,
    long    RoundOffP,
    long    PayableP,
    int     BrokerCommissionBp,
    long    BrokerCommissionP,
    long    AdvanceP,
    long?   AdvanceAccountId,
    string? AdvanceAccountName,
    string? Remarks,
    string? CancelReason,
    long    RowVersion)
{
    /// <summary>
    /// Recomputed on every read rather than stored, so a with-copy that changes either operand
    /// stays consistent; PayableP 50000 and AdvanceP 20000 give 30000, and it turns negative when
    /// the advance exceeds the payable.
    /// </summary>
    public long BalanceP => PayableP - AdvanceP;
}
