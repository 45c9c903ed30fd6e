/*
 * Defines an immutable data record for one agency arrival, carrying ids alongside their display
 * names, with weighment, variety and batch links left nullable.
 */
namespace IxraLin.Services.Agency;

/// <summary>
/// Record equality compares every positional value, RowVersion included.
/// </summary>
public sealed record AgencyArrival(
    long Id,
    string ArrivalNo,
    string ArrivalDate,
    long AgencyId,
    string AgencyName,
    long? WeighmentId,
    string? SlipNo,
    string? VehicleNumber,
    string? FarmerName,
    string? Village,
    string? AgencyRef,
    long GodownId,
    string GodownName,
    long ItemId,
    string ItemName,
    long? VarietyId,
    string? VarietyName,
    int Bags,
    decimal Kg,
    int? MoistureBp,
    decimal RatePerQtl,
    long AmountP,
    long? BatchId,
    string Status,
    string? Remarks,
    string? CancelReason,
    long RowVersion);
