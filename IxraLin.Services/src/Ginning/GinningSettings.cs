/*
 * Holds a company's ginning options with their defaults: moisture deduction, bale numbering, and
 * billing rates for job work and agency ginning. FormatBaleNo builds bale numbers from the
 * numbering options. Validate checks each option against its allowed codes and ranges and throws a
 * BusinessRuleException on the first one that fails.
 */
using IxraLin.Domain;

namespace IxraLin.Services.Ginning;

/// <summary>Per-company ginning settings, stored in the settings table.</summary>
public sealed record GinningSettings(
    string MoistureMode = "WEIGHT",
    decimal MoistureLimitPercent = 8m,
    decimal MoistureKgPerQtl = 1m,
    decimal MoistureRatePercent = 1m,
    string BaleNumbering = "AUTO",
    string BalePrefix = "KS",
    bool BaleSeasonInNumber = true,
    bool BaleResetEachSeason = true,
    int BaleDigits = 6,
    bool LintQuality = true,

    // Ginning Job Work billing defaults (ginners who gin cotton for a party for a fee)
    decimal JobGinningRatePerQtl = 0m,
    decimal JobPressingRatePerBale = 0m,
    decimal JobGstPercent = 5m,
    string JobSeed = "PARTY",
    decimal JobSeedRatePerQtl = 0m,
    string LintRateUnit = "CANDY",   // CANDY or QTL
    decimal CandyKg = 355.62m,

    // Agency (CCI) billing defaults
    decimal AgencySysalorRatePerQtl = 0m,
    decimal AgencyGinningRatePerQtl = 0m,
    decimal AgencyPressingRatePerBale = 0m,
    decimal AgencyGstPercent = 5m,
    decimal AgencyOutturnPercent = 33m,
    decimal AgencyShortfallRatePerQtl = 0m,
    string AgencySeed = "PARTY",
    decimal AgencySeedRatePerQtl = 0m)
{
    /// <summary>
    /// Builds a bale number from the prefix, an optional two-digit season year, a hyphen, then the
    /// serial zero-padded to BaleDigits; for example, season "2024-25", serial 42 and the defaults
    /// give "KS24-000042".
    /// </summary>
    public string FormatBaleNo(string seasonName, long serial)
    {
        // The season year is the first four characters of the season name taken modulo 100; a name
        // shorter than four characters or not starting with a number leaves the season part empty.
        var season = seasonName is { Length: >= 4 } && int.TryParse(seasonName[..4], out var y)
            ? (y % 100).ToString("00") : "";
        // A blank prefix with the season part on still gives a prefix of just the year, such as
        // "24-000042".
        var prefix = BalePrefix.Trim().ToUpperInvariant() + (BaleSeasonInNumber && season.Length > 0 ? season : "");
        // The hyphen is added only when something comes before the serial, so a blank prefix with
        // no season gives just "000042"; a serial wider than BaleDigits is printed in full, not
        // cut.
        return (prefix.Length > 0 ? prefix + "-" : "") + serial.ToString(new string('0', BaleDigits));
    }

    public void Validate()
    {
        if (MoistureMode is not ("WEIGHT" or "RATE"))
        {
            throw new BusinessRuleException("Choose how moisture is deducted.");
        }
        if (MoistureLimitPercent is < 0 or > 30)
        {
            throw new BusinessRuleException("Moisture limit must be between 0 and 30 %.");
        }
        if (MoistureKgPerQtl is < 0 or > 10)
        {
            throw new BusinessRuleException("Moisture deduction must be between 0 and 10 kg per quintal for each 1 %.");
        }
        if (MoistureRatePercent is < 0 or > 10)
        {
            throw new BusinessRuleException("Rate deduction must be between 0 and 10 % for each 1 %.");
        }
        if (BaleNumbering is not ("AUTO" or "MANUAL"))
        {
            throw new BusinessRuleException("Choose how bales are numbered.");
        }
        // The prefix is checked after trimming, as FormatBaleNo uses it; char.IsLetterOrDigit also
        // accepts non-Latin letters and digits.
        if (BalePrefix.Trim().Length > 6 || BalePrefix.Trim().Any(ch => !char.IsLetterOrDigit(ch)))
        {
            throw new BusinessRuleException("Bale prefix: up to 6 letters or digits.");
        }
        // Bounding BaleDigits keeps the zero-padding format in FormatBaleNo to between three and
        // eight places.
        if (BaleDigits is < 3 or > 8)
        {
            throw new BusinessRuleException("Bale number digits must be between 3 and 8.");
        }
        if (JobGinningRatePerQtl < 0 || JobPressingRatePerBale < 0 || JobSeedRatePerQtl < 0)
        {
            throw new BusinessRuleException("Job work rates cannot be negative.");
        }
        if (JobGstPercent is < 0 or > 28)
        {
            throw new BusinessRuleException("Job work GST must be between 0 and 28 %.");
        }
        if (JobSeed is not ("PARTY" or "MILL"))
        {
            throw new BusinessRuleException("Choose who keeps the job work cotton seed.");
        }
        if (LintRateUnit is not ("CANDY" or "QTL"))
        {
            throw new BusinessRuleException("Choose how lint is priced.");
        }
        if (CandyKg is < 300 or > 400)
        {
            throw new BusinessRuleException("A candy must be between 300 and 400 kg.");
        }
        if (AgencySysalorRatePerQtl < 0 || AgencyGinningRatePerQtl < 0 || AgencyPressingRatePerBale < 0
            || AgencyShortfallRatePerQtl < 0 || AgencySeedRatePerQtl < 0)
        {
            throw new BusinessRuleException("CCI / agency rates cannot be negative.");
        }
        if (AgencyGstPercent is < 0 or > 28)
        {
            throw new BusinessRuleException("CCI / agency GST must be between 0 and 28 %.");
        }
        if (AgencyOutturnPercent is < 0 or > 60)
        {
            throw new BusinessRuleException("Guaranteed lint outturn must be between 0 and 60 %.");
        }
        if (AgencySeed is not ("PARTY" or "MILL"))
        {
            throw new BusinessRuleException("Choose who keeps the agency's cotton seed.");
        }
    }
}
