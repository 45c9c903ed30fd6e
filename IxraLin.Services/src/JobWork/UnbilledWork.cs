using System.Collections.Generic;

namespace IxraLin.Services.JobWork;

/// <summary>An unbilled ginning batch.</summary>
public sealed record UnbilledGinning(
    long Id,
    string BatchNo,
    string BatchDate,
    decimal SysalorKg);

/// <summary>An unbilled pressing run.</summary>
public sealed record UnbilledPressing(
    long Id,
    string PressNo,
    string PressDate,
    int Bales);

/// <summary>A client's uninvoiced work.</summary>
public sealed record UnbilledWork(
    IReadOnlyList<UnbilledGinning> Ginning,
    IReadOnlyList<UnbilledPressing> Pressings,
    decimal SeedInStockKg);
