namespace IxraLin.Services.JobWork;

/// <summary>
/// One pending job-work truck weighment awaiting receipt.
/// </summary>
public sealed record PendingJobWeighment(
    long   WeighmentId,
    string SlipNo,
    string VehicleNumber,
    string BusinessDate,
    long?  PartyId,
    string? PartyName,
    long?  ItemId,
    long?  VarietyId,
    int?   Bags,
    decimal Kg)
{
    /// <summary>
    /// Kg shows up to three decimals with trailing zeros dropped, so 12345.5 renders "12,345.5 kg"
    /// under the current culture's separators. A null party name shows a dash.
    /// </summary>
    public string Display => $"{SlipNo}  ·  {VehicleNumber}  ·  {PartyName ?? "—"}  ·  {Kg:#,##0.###} kg";
}

/// <summary>
/// Inputs for creating / editing a job-work receipt.
/// </summary>
public sealed record JobReceiptInput(
    long     Id,
    long     RowVersion,
    long     PartyId,
    long?    WeighmentId,
    string   VehicleNumber,
    long     GodownId,
    long     ItemId,
    long?    VarietyId,
    int      Bags,
    decimal  Kg,
    decimal? MoisturePercent,
    string?  Remarks);
