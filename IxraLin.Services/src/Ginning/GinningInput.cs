/*
 * Immutable record grouping header fields with lists of input and output lines.
 */
namespace IxraLin.Services.Ginning;

public sealed record GinningInput(
    long Id,
    long RowVersion,
    long? ShiftId,
    long? MachineId,
    string? OperatorName,
    decimal? MoisturePercent,
    string? Remarks,
    IReadOnlyList<GinningInputLine> Inputs,
    IReadOnlyList<GinningOutputLine> Outputs);
