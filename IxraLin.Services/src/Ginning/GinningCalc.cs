namespace IxraLin.Services.Ginning;

/// <summary>
/// Pure lint/seed/loss arithmetic.
/// </summary>
public static class GinningCalc
{
    public static readonly IReadOnlySet<string> OutputCategories =
        new HashSet<string>(["LINT", "COTTON_SEED", "WASTE", "SHORT_FIBRE", "DROPPINGS"]);

    /// <summary>Percent of <paramref name="whole"/>, rounded to 2 dp. Null when whole is zero or less.</summary>
    public static decimal? Percent(decimal part, decimal whole) =>
        whole <= 0 ? null : Math.Round(part * 100m / whole, 2, MidpointRounding.AwayFromZero);
}

/// <summary>An immutable ginning batch with its inputs and outputs.</summary>
public sealed record GinningBatch(
    long Id,
    string BatchNo,
    string BatchDate,
    string? SeasonName,
    long? ShiftId,
    string? ShiftName,
    long? MachineId,
    string? MachineName,
    string? OperatorName,
    string OwnerKind,
    string? OwnerName,
    int? MoistureBp,
    decimal InputKg,
    decimal OutputKg,
    string Status,
    string? Remarks,
    string? CancelReason,
    long RowVersion,
    IReadOnlyList<GinningInputRow> Inputs,
    IReadOnlyList<GinningOutputRow> Outputs)
{
    /// <summary>Input minus output. Not clamped, so it can be negative.</summary>
    public decimal LossKg => InputKg - OutputKg;

    public string OwnerText => StockOwners.Label(OwnerKind, OwnerName);

    /// <summary>
    /// Exact, case-sensitive match. Rows sharing a category are added together, and a category with
    /// no rows gives zero.
    /// </summary>
    public decimal OutputOf(string category) =>
        Outputs.Where(o => o.Category == category).Sum(o => o.Kg);

    /// <summary>
    /// Null when no input was weighed. 412.345 kg lint from 1000 kg gives 41.23.
    /// </summary>
    public decimal? LintPercent => GinningCalc.Percent(OutputOf("LINT"), InputKg);
    public decimal? SeedPercent => GinningCalc.Percent(OutputOf("COTTON_SEED"), InputKg);
    /// <summary>
    /// Goes negative when output outweighs input: 1020 kg out of 1000 kg in gives -2.00.
    /// </summary>
    public decimal? LossPercent => GinningCalc.Percent(LossKg, InputKg);
}
