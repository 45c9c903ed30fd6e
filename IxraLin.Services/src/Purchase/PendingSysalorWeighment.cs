namespace IxraLin.Services.Purchase;

// A finished weighment that hasn't been billed yet.
public sealed record PendingSysalorWeighment(
    long WeighmentId,
    string SlipNo,
    long GateEntryId,
    string VehicleNumber,
    string BusinessDate,
    long? PartyId,
    string? PartyName,
    long? ItemId,
    long? VarietyId,
    int? Bags,
    decimal NetKg);
