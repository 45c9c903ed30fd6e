namespace IxraLin.Domain;

/// <summary>An exact weight in whole grams; kg and quintals are views of it.</summary>
public readonly record struct Weight(long Grams)
{
    public decimal Kg => Grams / 1000m;
    public decimal Quintals => Grams / 100_000m;

    /// <summary>2.5 kg becomes 2500 g; fractions of a gram round half away from zero.</summary>
    public static Weight FromKg(decimal kg) => new((long)Math.Round(kg * 1000m, MidpointRounding.AwayFromZero));

    /// <summary>Grams × paise-per-quintal ÷ 100 000: 2,500 kg at ₹7,000/qtl = 17,500,000 paise.</summary>
    public Money AmountAtRatePerQuintal(Money ratePerQtl) =>
        new((long)Math.Round((decimal)Grams * ratePerQtl.Paise / 100_000m, MidpointRounding.AwayFromZero));

    public override string ToString() => $"{Kg:0.###} kg";
}

/// <summary>An exact amount in whole paise.</summary>
public readonly record struct Money(long Paise)
{
    public decimal Rupees => Paise / 100m;

    /// <summary>₹45.50 becomes 4550 paise.</summary>
    public static Money FromRupees(decimal rupees) => new((long)Math.Round(rupees * 100m, MidpointRounding.AwayFromZero));

    public Money RoundToRupee() => new((long)Math.Round(Paise / 100m, MidpointRounding.AwayFromZero) * 100);

    /// <summary>The amount at a rate in basis points (1800 bp = 18 %).</summary>
    public Money Percent(BasisPoints rate) => MultiplyBy(rate.Value / 10_000m);

    public Money MultiplyBy(decimal factor) => new((long)Math.Round(Paise * factor, MidpointRounding.AwayFromZero));

    public override string ToString() => Rupees.ToString("0.00");
}

/// <summary>A percentage held as hundredths of a percent: 12.5 % is 1250.</summary>
public readonly record struct BasisPoints(int Value)
{
    public decimal Percent => Value / 100m;

    public static BasisPoints FromPercent(decimal pct) => new((int)Math.Round(pct * 100m, MidpointRounding.AwayFromZero));

    public override string ToString() => $"{Percent:0.##} %";
}

/// <summary>A rule of the business was broken; the message is shown to the user as it is.</summary>
public class BusinessRuleException(string message) : Exception(message);

/// <summary>Standalone keeps the data on this PC, Lan on a shared folder; Server serves client PCs; Client uses a server.</summary>
public enum DeploymentMode { Standalone, Lan, Server, Client }
