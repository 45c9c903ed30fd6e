namespace IxraLin.Services.Ginning;

/// <summary>Bale pressing for the record form: header with resolved names,
/// kg over gram columns, quality as decimals, and the consumed lint lots and
/// produced bales.</summary>
public record BalePressing(long Id, string PressNo, string PressDate, string? SeasonName,
    long? ShiftId, string? ShiftName, long? MachineId, string? MachineName, string? OperatorName,
    long GodownId, string GodownName, string OwnerKind, string? OwnerName,
    BaleQuality Quality, decimal InputKg, decimal OutputKg,
    string Status, string? Remarks, string? CancelReason, long RowVersion,
    IReadOnlyList<PressingInputRow> Inputs, IReadOnlyList<BaleRow> Bales, bool IsOpening = false) : IHasRowStatus;

/// <summary>A consumed lot line joined for display.</summary>
public record PressingInputRow(long BatchId, string BatchNo, long GodownId, string GodownName,
    string ItemName, string? VarietyName, decimal Kg);

/// <summary>A produced bale with its own stock lot.</summary>
public record BaleRow(long Id, int LineNo, string? BaleNo, long? GradeId, string? GradeName, decimal Kg, long BatchId);
