namespace IxraLin.Services.Ginning;

/// <summary>One bale with its current godown and balance (kg over grams),
/// for the stock screen and bale prints.</summary>
public record BaleInfo(long BaleId, string BaleNo, long PressingId, string PressNo, string PressDate,
    string? SeasonName, string ItemName, string? VarietyName, long? GradeId, string? GradeName,
    string OwnerKind, long? OwnerPartyId, string? OwnerName, long? GodownId, string? GodownName,
    decimal PressedKg, decimal BalanceKg, BaleQuality Quality, long ItemId, long? VarietyId, long? AgencyId);
