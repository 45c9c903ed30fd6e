namespace IxraLin.Services.Agency;

/// <summary>A completed agency weighment that no arrival or dispatch has used yet.</summary>
public sealed record PendingAgencyWeighment(long WeighmentId, string SlipNo, string VehicleNumber, string BusinessDate, long? AgencyId,
    string? AgencyName, long? ItemId, long? VarietyId, int? Bags, decimal Kg, string? ReferenceNo)
{
    public string Display => $"{SlipNo}  ·  {VehicleNumber}  ·  {AgencyName ?? "—"}  ·  {Kg:#,##0.###} kg";
}
