namespace IxraLin.Services.Ginning;

/// <summary>Who a godown's stock belongs to.</summary>
public static class StockOwners
{
    /// <summary>
    /// Label matches kinds case-sensitively; any other code falls back to "Own" and drops the name.
    /// </summary>
    public const string Own = "OWN";
    public const string JobWork = "JOBWORK";
    public const string Agency = "AGENCY";

    /// <summary>"Own" / "Job work · Name" / "Agency · Name".</summary>
    public static string Label(string kind, string? name) => kind switch
    {
        JobWork => $"Job work · {name}",
        Agency => $"Agency · {name}",
        _ => "Own"
    };
}

/// <summary>One godown's share of a Sysalor lot.</summary>
public sealed record AvailableSysalorLot(
    long BatchId, string BatchNo, long GodownId, string GodownName,
    long ItemId, string ItemName, long? VarietyId, string? VarietyName,
    string OwnerKind, long? OwnerPartyId, long? AgencyId, string? OwnerName,
    int? MoistureBp, int Bags, decimal Kg)
{
    /// <summary>
    /// A job-work or agency lot with no OwnerName still shows its prefix, e.g. "Agency · ".
    /// </summary>
    public string OwnerText => StockOwners.Label(OwnerKind, OwnerName);
    /// <summary>
    /// Falls back to ItemName when there is no variety; 12345.5 kg shows as "12,345.5 kg" under the
    /// current culture.
    /// </summary>
    public string Display => $"{BatchNo}  ·  {VarietyName ?? ItemName}  ·  {GodownName}  ·  {OwnerText}  ·  {Kg:#,##0.###} kg";
}

/// <summary>An output product of ginning.</summary>
public sealed record GinningOutputItem(long Id, string Name, string Category);

/// <summary>An input line carries its batch; an output line carries the item.</summary>
public sealed record GinningInputLine(long BatchId, long GodownId, decimal Kg, int Bags);
public sealed record GinningOutputLine(long ItemId, long GodownId, decimal Kg, int Bags);
