/*
 * Immutable records for a job delivery: the input that lists bale ids and loose item quantities,
 * and the delivery with its party, totals, status and numbered lines.
 */
namespace IxraLin.Services.JobWork;

using System.Collections.Generic;

/// <summary>
/// One loose quantity, given as kilograms and a bag count for an item in a godown, with an optional
/// variety.
/// </summary>
public sealed record JobDeliveryLoose(long ItemId, long? VarietyId, long GodownId, decimal Kg, int Bags);

/// <summary>
/// Bales are given only by id, while loose stock carries its own quantities.
/// </summary>
public sealed record JobDeliveryInput(long PartyId, long? WeighmentId, string VehicleNumber, string Remarks,
    IReadOnlyList<long> BaleIds, IReadOnlyList<JobDeliveryLoose> Loose);

/// <summary>
/// BaleNo and VarietyName are nullable, so a line may have no bale.
/// </summary>
public sealed record JobDeliveryLine(int LineNo, string ItemName, string? VarietyName, string GodownName,
    string? BaleNo, int Bags, decimal Kg);

/// <summary>
/// DeliveryDate and Status are plain strings; SlipNo, VehicleNumber, Remarks and CancelReason may be null.
/// </summary>
public sealed record JobDelivery(long Id, string DeliveryNo, string DeliveryDate, long PartyId, string PartyName,
    string? SlipNo, string? VehicleNumber, decimal Kg, int BaleCount, string Status, string? Remarks,
    string? CancelReason, IReadOnlyList<JobDeliveryLine> Lines);
