using IxraLin.Services.JobWork;

namespace IxraLin.Services.Agency;

/// <summary>One bale- or loose-parcel of an agency's holding in stock — a pick row.</summary>
public sealed record AgencyStockRow(
    long AgencyId, string AgencyName,
    long ItemId, string ItemName, string Category,
    long? VarietyId, string? VarietyName,
    long GodownId, string GodownName,
    bool Baled, int Bales, int Bags, decimal Kg)
{
    /// <summary>The bold line of a pick row — "Cotton bales" or "Cotton seed".</summary>
    public string Kind => Baled ? $"{ItemName} bales" : ItemName;

    /// <summary>
    /// Loose rows give an empty string, so a bag-only parcel leaves the bale column blank whatever
    /// its Bales value holds. Baled rows show the plain count, so 12 bales reads "12".
    /// </summary>
    public string BalesText => Baled ? Bales.ToString() : "";

    /// <summary>One line for the row — kind · variety · godown · kg.</summary>
    public string Display =>
        $"{Kind}  ·  {VarietyName ?? ""}  ·  {GodownName}  ·  {Kg:#,##0.###} kg"
            .Replace("  ·    · ", "  ·  ");
}

/// <summary>One agency's keyed delivery: real bale ids plus loose bag parcels.</summary>
public sealed record AgencyDispatchInput(
    long AgencyId,
    long? WeighmentId,
    string VehicleNumber,
    string DoNo,
    string? BuyerName,
    string Remarks,
    IReadOnlyList<long> BaleIds,
    IReadOnlyList<JobDeliveryLoose> Loose);
