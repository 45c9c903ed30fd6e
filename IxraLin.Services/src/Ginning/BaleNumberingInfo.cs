namespace IxraLin.Services.Ginning;

/// <summary>Bale numbering mode and the next bale number.</summary>
public sealed record BaleNumberingInfo(string Mode, string? NextNo, bool LintQuality);
