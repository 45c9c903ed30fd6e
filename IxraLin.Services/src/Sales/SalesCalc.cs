namespace IxraLin.Services.Sales;

/// <summary>A completed outward sales weighment with no invoice yet.</summary>
public sealed record PendingDispatch(long WeighmentId, string SlipNo, long GateEntryId, string VehicleNumber, string BusinessDate,
    long? PartyId, string? PartyName, long? ItemId, long? VarietyId, int? Bags, decimal NetKg);

public sealed record SalesCalcLine(long TaxableP, long CgstP, long SgstP, long IgstP);

public sealed record SalesCalcResult(long TaxableP, long CgstP, long SgstP, long IgstP, long RoundOffP, long TotalP, IReadOnlyList<SalesCalcLine> Lines);

/// <summary>GST of invoice lines: CGST and SGST halves within the state, IGST between states.</summary>
public static class SalesCalc
{
    /// <summary>The state code as stored, else the first two characters of the GSTIN, else null.</summary>
    public static string? StateOf(string? stateCode, string? gstin) =>
        !string.IsNullOrWhiteSpace(stateCode) ? stateCode.Trim()
        : gstin is { Length: >= 2 } g && !string.IsNullOrWhiteSpace(g) ? g.Trim()[..2] : null;

    /// <summary>Each line's taxable value is grams × rate ÷ the grams the rate is for; the total is rounded to the rupee.</summary>
    public static SalesCalcResult Compute(IReadOnlyList<(long QtyG, long RateP, int Bp, long BasisG)> lines, bool interState)
    {
        var result = new List<SalesCalcLine>();
        foreach (var (qtyG, rateP, bp, basisG) in lines)
        {
            var taxable = basisG > 0 ? Round((decimal)qtyG * rateP / basisG) : 0;
            result.Add(interState
                ? new SalesCalcLine(taxable, 0, 0, Round(taxable * bp / 10_000m))
                : new SalesCalcLine(taxable, Round(taxable * bp / 20_000m), Round(taxable * bp / 20_000m), 0));
        }
        long t = result.Sum(l => l.TaxableP), c = result.Sum(l => l.CgstP), s = result.Sum(l => l.SgstP), i = result.Sum(l => l.IgstP);
        var gross = t + c + s + i;
        var total = Round(gross / 100m) * 100;
        return new SalesCalcResult(t, c, s, i, total - gross, total, result);
    }

    private static long Round(decimal v) => (long)Math.Round(v, MidpointRounding.AwayFromZero);
}
