using IxraLin.Data;

namespace IxraLin.Services.JobWork;

/// <summary>One row of the job receipt register (party, weighment, godown,
/// item and variety of a receipt).</summary>
/// <remarks>
/// <c>Bags</c> is an exact <c>int</c>; <c>Kg</c> is a <c>decimal</c> and
/// callers round it for display.
/// </remarks>
public sealed record JobReceipt(
    long Id, string ReceiptNo, string ReceiptDate,
    long PartyId, string PartyName,
    long? WeighmentId, string? SlipNo, string? VehicleNumber,
    long GodownId, string GodownName,
    long ItemId, string ItemName,
    long? VarietyId, string? VarietyName,
    int Bags, decimal Kg, int? MoistureBp, long? BatchId,
    string Status, string? Remarks, string? CancelReason, long RowVersion);

/// <summary>Stock held for a party — one row per (item, variety, godown).
/// <c>Bags</c> is an exact <c>int</c>. For a baled item <c>Baled</c> is
/// true so <c>Kind</c> / <c>BalesText</c> / Display show the bale count;
/// loose rows show the plain item name and an empty bale count.</summary>
public sealed record PartyStockRow(
    long PartyId, string PartyName,
    long ItemId, string ItemName, string? Category,
    long? VarietyId, string? VarietyName,
    long GodownId, string GodownName,
    bool Baled, int Bales, int Bags, decimal Kg) {
    /// <summary>
    /// Display starts with Kind, so changing the " bales" suffix also changes the dropdown text.
    /// Loose items keep the bare item name.
    /// </summary>
    public string Kind => Baled ? ItemName + " bales" : ItemName;
    /// <summary>
    /// Loose rows return an empty string rather than "0", so a bale count is never shown for them,
    /// even when Bales is nonzero. The int is printed without thousands grouping, unlike Kg in
    /// Display.
    /// </summary>
    public string BalesText => Baled ? Bales.ToString() : "";
    // Variety shown only when present.
    public string Display => $"{Kind}  ·  {VarietyName ?? ""}  ·  {GodownName}  ·  {Kg:#,##0.###} kg"
        .Replace("  ·    ·  ", "  ·  ");
}
