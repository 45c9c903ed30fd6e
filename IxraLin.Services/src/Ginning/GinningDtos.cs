/*
 * Immutable row records pairing a godown with kilograms and bags.
 */
namespace IxraLin.Services.Ginning;

public sealed record GinningInputRow(long BatchId, string? BatchNo, long GodownId, string GodownName, string ItemName, string VarietyName, decimal Kg, int Bags);
/// <summary>
/// Both lot fields may be null.
/// </summary>
public sealed record GinningOutputRow(long ItemId, string ItemName, string? Category, long GodownId, string GodownName, decimal Kg, int Bags, string? LotNo, long? LotId);
