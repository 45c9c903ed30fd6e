namespace IxraLin.Services.Sales;

/// <summary>One invoice line for <see cref="SalesService.SaveAsync"/>.
///
/// <para><see cref="RateBasisG"/> defaults to the quintal basis (100 000 g); a line
/// priced by the candy passes the candy's weight in grams instead. <c>QtyG</c>
/// stays the real net weight, and <c>RateP</c> is paise per <c>RateBasisG</c> grams.</para>
///
/// <para><c>BaleNos</c> holds the bale serial numbers when the line is sold by bale,
/// else <c>null</c>; <c>BaleIds</c> holds the matching numeric bale ids.</para>
/// </summary>
public sealed record SalesLineRow(
    int LineNo,
    long ItemId, string ItemName,
    long? VarietyId, string VarietyName,
    long GodownId, string GodownName,
    string HsnCode,
    int Bags, long QtyG, long RateP,
    long TaxableP, int GstRateBp, long CgstP, long SgstP, long IgstP,
    string Lots,
    long RateBasisG = 100_000,
    string? BaleNos = null,
    IReadOnlyList<long>? BaleIds = null)
{
    /// <summary>True when the line is bale-tracked, i.e. <c>BaleNos</c> is set.</summary>
    public bool IsBales => BaleNos != null;

    /// <summary>The line's rate basis in kilograms.</summary>
    public decimal RateBasisKg => (decimal)RateBasisG / 1000;

    /// <summary>The unit the rate is quoted in, for bills and the lines grid.</summary>
    public string RateUnit => RateBasisG != 100_000
        ? $"candy ({RateBasisKg:0.##} kg)"
        : "qtl";
}
