using Dapper;
using IxraLin.Data;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Core;

/// <summary>Settings as text (usually JSON) by scope, scope id and key.</summary>
public class SettingsService(SqliteConnectionFactory db, IClock clock)
{
    /// <summary>Null when the setting was never saved, so the caller uses its defaults.</summary>
    public virtual async Task<string?> GetAsync(SettingScope scope, long scopeId, string key)
    {
        await using var c = await db.OpenAsync();
        return await c.QuerySingleOrDefaultAsync<string?>(
            "SELECT value FROM settings WHERE scope = @scope AND scope_id = @scopeId AND key = @key", new { scope = (int)scope, scopeId, key });
    }

    public virtual async Task SetAsync(SettingScope scope, long scopeId, string key, string value, long? userId)
    {
        await using var c = await db.OpenAsync();
        await c.ExecuteAsync(
            "INSERT INTO settings (scope, scope_id, key, value, updated_by, updated_at_utc) VALUES (@scope, @scopeId, @key, @value, @userId, @now)\n" +
            "ON CONFLICT (scope, scope_id, key) DO UPDATE SET value = excluded.value, updated_by = excluded.updated_by, updated_at_utc = excluded.updated_at_utc",
            new { scope = (int)scope, scopeId, key, value, userId, now = DbFormat.Utc(clock.UtcNow) });
    }
}
