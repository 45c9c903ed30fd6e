/*
 * Immutable records that carry pressing data: the kilograms drawn from each batch and godown, the
 * bales produced, and optional quality readings, plus opening bales entered with a rate.
 */
namespace IxraLin.Services.Ginning;

public sealed record PressingInputLine(long BatchId, long GodownId, decimal Kg);
/// <summary>
/// GradeId is nullable, so a bale line may carry no grade.
/// </summary>
public sealed record BaleLineInput(string BaleNo, decimal Kg, long? GradeId);

public sealed record BalePressingInput(
    long Id, long RowVersion,
    long? ShiftId, long? MachineId, string? OperatorName, long GodownId,
    decimal? StapleMm, decimal? Micronaire, decimal? StrengthGtex,
    decimal? TrashPercent, decimal? MoisturePercent, string? Remarks,
    IReadOnlyList<PressingInputLine> Inputs, IReadOnlyList<BaleLineInput> Bales);

/// <summary>
/// Unlike BalePressingInput, this has no consumed input lines; bales come in with an item, an
/// optional variety and a rate instead.
/// </summary>
public sealed record OpeningBalesInput(
    long GodownId, long ItemId, long? VarietyId, long? JobWorkPartyId,
    decimal RatePerQtl, decimal? StapleMm, decimal? Micronaire, string? Remarks,
    IReadOnlyList<BaleLineInput> Bales);
