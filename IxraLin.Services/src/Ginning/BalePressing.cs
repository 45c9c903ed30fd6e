/*
 * Holds one pressing run's inputs and bales as an immutable record, and derives counts, loss,
 * average weight and labels from the stored weights and bale list.
 */
namespace IxraLin.Services.Ginning;

public sealed record BalePressing(
    long Id, string PressNo, string PressDate, string? SeasonName,
    long? ShiftId, string? ShiftName, long? MachineId, string? MachineName, string? OperatorName,
    long GodownId, string GodownName,
    string OwnerKind, string? OwnerName,
    BaleQuality Quality, decimal InputKg, decimal OutputKg,
    string Status, string? Remarks, string? CancelReason, long RowVersion,
    IReadOnlyList<PressingInputRow> Inputs, IReadOnlyList<BaleRow> Bales,
    bool IsOpening = false)
{
    public int BaleCount => Bales.Count;
    public decimal LossKg => InputKg - OutputKg;
    /// <summary>
    /// Null when there are no bales, so it never divides by zero; for example, 1000 kg over 3 bales
    /// gives 333.33.
    /// </summary>
    public decimal? AverageBaleKg => Bales.Count == 0 ? null
        : Math.Round(OutputKg / Bales.Count, 2, MidpointRounding.AwayFromZero);
    public string OwnerText => StockOwners.Label(OwnerKind, OwnerName);
    /// <summary>
    /// Uses the first and last entries as listed, not the lowest and highest bale numbers.
    /// </summary>
    public string BaleRange => Bales.Count == 0 ? ""
        : Bales.Count == 1 ? Bales[0].BaleNo
        : Bales[0].BaleNo + " … " + Bales[Bales.Count - 1].BaleNo;
}
