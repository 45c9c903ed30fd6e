/*
 * Writes one audit_log row per change, stamped with the injected clock's UTC time, with old and
 * new values as compact JSON. It runs on the caller's connection and transaction, so the audit row
 * commits or rolls back with the change it records.
 */
using System.Text.Json;
using Dapper;
using IxraLin.Data;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Core;

public sealed class AuditService(IClock clock)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public Task WriteAsync(UnitOfWork uow, long? userId, string table, long? recordId,
        string action, object? oldValues = null, object? newValues = null, string? reason = null)
        => uow.Connection.ExecuteAsync(
            "INSERT INTO audit_log (at_utc, user_id, table_name, record_id, action, old_json, new_json, reason)" +
            "\nVALUES (@at, @userId, @table, @recordId, @action, @old, @new, @reason)",
            new
            {
                at = DbFormat.Utc(clock.UtcNow), userId, table, recordId, action,
                old = oldValues is null ? null : JsonSerializer.Serialize(oldValues, Json),
                @new = newValues is null ? null : JsonSerializer.Serialize(newValues, Json),
                reason,
            },
            uow.Transaction);
}
