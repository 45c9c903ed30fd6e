namespace IxraLin.Services.Ginning;

/// <summary>Bale-number preview: the numbering scheme, the next auto-stamped
/// number (null when numbers are typed by hand) and the saved lint quality text.</summary>
public record BaleNumberingInfo(string Scheme, string? NextBaleNo, string LintQuality);
