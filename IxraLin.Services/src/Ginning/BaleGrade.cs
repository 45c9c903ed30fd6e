namespace IxraLin.Services.Ginning;

/// <summary>A bale grade.</summary>
public sealed record BaleGrade(long Id, string Name);
