namespace IxraLin.Services.Ginning;

/// <summary>Opening bales: already-made bales entered all at once, no lint
/// consumed. Own bales are valued at the rate per quintal; job-work bales
/// (party given) carry quantity only.</summary>
public record OpeningBalesInput(long GodownId, long ItemId, long? VarietyId, long? JobWorkPartyId,
    decimal? StapleMm, decimal? Micronaire, decimal RatePerQtl, string? Remarks, IReadOnlyList<BaleLineInput> Bales);
