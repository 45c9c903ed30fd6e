namespace IxraLin.Services.Ginning;

/// <summary>Processing job work — bale numbering: automatic serial by default, or manual.</summary>
public static class BaleNumbering
{
    /// <summary>
    /// Code compares these exact value strings, so changing one changes what matches. The same
    /// holds for the other option keys below.
    /// </summary>
    public const string Auto = "AUTO";
    public const string Manual = "MANUAL";
}

/// <summary>Processing job work — who takes the farmer's cotton seed.</summary>
public static class JobWorkSeed
{
    /// <summary>The party keeps the seed.</summary>
    public const string Party = "PARTY";

    /// <summary>The mill buys the party's seed.</summary>
    public const string Mill = "MILL";
}

/// <summary>Ginning rate-unit option keys — what the ginning rate is charged on:
/// per candy or per quintal.</summary>
public static class LintRateUnits
{
    public const string Candy = "CANDY";
    /// <summary>
    /// A quintal is 100 kg.
    /// </summary>
    public const string Quintal = "QTL";
}

/// <summary>Ginning moisture deduction modes: by weight or by rate.</summary>
public static class MoistureModes
{
    public const string Weight = "WEIGHT";
    public const string Rate = "RATE";
}
