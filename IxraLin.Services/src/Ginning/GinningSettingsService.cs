/*
 * Loads and saves a company's GinningSettings as one JSON value under a fixed key in the
 * company-scoped settings store; only holders of the setup permission can save.
 */
using System.Text.Json;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Ginning;

public class GinningSettingsService(SettingsService settings)
{
    public const string SetupPermission = "GINNING.SETUP";
    private const string Key = "ginning.settings";

    public virtual async Task<GinningSettings> GetAsync(SessionInfo s)
    {
        var json = await settings.GetAsync(SettingScope.Company, s.CompanyId, Key);
        try
        {
            // A missing key, a stored JSON null or malformed JSON all fall back to the default
            // settings instead of failing the read.
            return json is null ? new GinningSettings() : JsonSerializer.Deserialize<GinningSettings>(json) ?? new GinningSettings();
        }
        catch (JsonException) { return new GinningSettings(); }
    }

    public virtual async Task SaveAsync(SessionInfo s, GinningSettings value)
    {
        if (!s.Has(SetupPermission)) { throw new BusinessRuleException("You do not have permission to change ginning settings."); }
        // The prefix is normalized before Validate, so the stored value is the one that was
        // checked, and nothing is written if validation throws.
        var cleaned = value with { BalePrefix = value.BalePrefix.Trim().ToUpperInvariant() };
        cleaned.Validate();
        await settings.SetAsync(SettingScope.Company, s.CompanyId, Key, JsonSerializer.Serialize(cleaned), s.UserId);
    }
}
