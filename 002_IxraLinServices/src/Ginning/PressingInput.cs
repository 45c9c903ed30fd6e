namespace IxraLin.Services.Ginning;

/// <summary>Lint lot consumed: batch + godown (availability is per lot per
/// godown) and kg; the item/variety are the lot's own.</summary>
public record PressingInputLine(long BatchId, long GodownId, decimal Kg);

/// <summary>Lint quality as displayed: staple, micronaire, strength, trash %
/// and moisture %; null where not recorded.</summary>
public record BaleQuality(decimal? Staple, decimal? Micronaire, decimal? Strength, decimal? TrashPercent, decimal? MoisturePercent);

/// <summary>Lint pressing entry: the lint lots pressed and the bales produced
/// (Id 0 for a new pressing). The owner is taken from the pressed lots; press,
/// shift and operator are header fields.</summary>
public record BalePressingInput(long Id, long RowVersion, long? MachineId, long? ShiftId, string? OperatorName,
    long GodownId, decimal? StapleMm, decimal? Micronaire,
    decimal? StrengthGtex, decimal? TrashPercent, decimal? MoisturePercent,
    string? Remarks, IReadOnlyList<PressingInputLine> Inputs, IReadOnlyList<BaleLineInput> Bales);
