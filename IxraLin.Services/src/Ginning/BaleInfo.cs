namespace IxraLin.Services.Ginning;

/// <summary>A bale's pressing and godown context (for the label and the loss figure).</summary>
public sealed record BaleInfo(
    long BaleId,
    string BaleNo,
    long PressingId,
    string PressNo,
    string PressDate,          // yyyy-MM-dd — the pressing is the only source of the date
    string SeasonName,
    string ItemName,
    string VarietyName,
    long? GradeId,
    string GradeName,
    string OwnerKind,
    long? OwnerPartyId,
    string OwnerName,
    long? GodownId,
    string GodownName,
    decimal PressedKg,          // kg produced (out of the press) — NEVER goes down
    decimal Kg,                 // current stock kg — drops to 0 when sold
    BaleQuality Quality,
    long ItemId = 0,            // item code on the label; 0 = unknown
    long? VarietyId = null,     // variety code in the barcode
    long? AgencyId = null       // set when the bale is an agency lot's
)
{
    /// <summary>
    /// Only a positive current Kg counts as in stock; zero or below means sold out, and LabelKg
    /// then prints PressedKg, e.g. Kg 0, PressedKg 225 prints 225.
    /// </summary>
    public bool InStock => Kg > 0m;

    /// <summary>
    /// Built again on every read from OwnerKind and OwnerName.
    /// </summary>
    public string OwnerText => StockOwners.Label(OwnerKind, OwnerName);

    /// <summary>The kg shown on labels — the pressed kg once the bale has left stock (as intended),
    /// else the current stock.</summary>
    public decimal LabelKg => InStock ? Kg : PressedKg;
}
