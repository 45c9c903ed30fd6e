/*
 * Immutable record holding one agency dispatch's header details, status and cancel reason,
 * together with its delivery lines from the job-work module.
 */
namespace IxraLin.Services.Agency;

using IxraLin.Services.JobWork;

/// <summary>
/// Kg and BaleCount are stored as given and are not derived from Lines.
/// </summary>
public sealed record AgencyDispatch(
    long Id,
    string DispatchNo,
    string DispatchDate,
    long AgencyId,
    string AgencyName,
    string? SlipNo,
    string? VehicleNumber,
    string? DoNo,
    string? BuyerName,
    decimal Kg,
    int BaleCount,
    string Status,
    string? Remarks,
    string? CancelReason,
    IReadOnlyList<JobDeliveryLine> Lines);
