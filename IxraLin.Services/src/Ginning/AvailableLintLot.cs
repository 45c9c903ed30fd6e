/*
 * Carries one open lint lot for the picker, with an owner label and a one-line display text
 * derived from its fields.
 */
namespace IxraLin.Services.Ginning;

/// <summary>An open lint lot for the picker.</summary>
public sealed record AvailableLintLot(long BatchId, string BatchNo, long GodownId, string GodownName, long ItemId, string ItemName,
    long? VarietyId, string? VarietyName, string OwnerKind, long? OwnerPartyId, long? AgencyId, string OwnerName, decimal Kg)
{
    public string OwnerText => StockOwners.Label(OwnerKind, OwnerName);
    /// <summary>
    /// Shows the variety, falling back to the item name; a weight of 1234.5 renders as 1,234.5 kg.
    /// </summary>
    public string Display => $"{BatchNo}  ·  {VarietyName ?? ItemName}  ·  {GodownName}  ·  {OwnerText}  ·  {Kg:#,##0.###} kg";
}
