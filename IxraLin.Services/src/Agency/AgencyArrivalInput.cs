/*
 * Holds the values for one agency arrival in an immutable positional record whose instances
 * compare by value.
 */
namespace IxraLin.Services.Agency;

/// <summary>
/// Parameters marked nullable may be null, while bag count, kilograms and rate per quintal always
/// carry a value.
/// </summary>
public sealed record AgencyArrivalInput(
    long Id,
    long RowVersion,
    long AgencyId,
    long? WeighmentId,
    string? VehicleNumber,
    string? FarmerName,
    string? Village,
    string? AgencyRef,
    long GodownId,
    long ItemId,
    long? VarietyId,
    int Bags,
    decimal Kg,
    decimal? MoisturePercent,
    decimal RatePerQtl,
    string? Remarks);
