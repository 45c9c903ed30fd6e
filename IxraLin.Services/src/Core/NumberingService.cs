using Dapper;
using IxraLin.Data;

namespace IxraLin.Services.Core;

/// <summary>Document number series, one per branch, financial year and document type.</summary>
public sealed class NumberingService
{
    public Task EnsureSeriesAsync(UnitOfWork uow, long branchId, long fyId, string docType, string prefix, int width = 5) =>
        uow.Connection.ExecuteAsync(
            "INSERT INTO doc_series (branch_id, fy_id, doc_type, prefix, width, next_no) VALUES (@branchId, @fyId, @docType, @prefix, @width, 1)\n" +
            "ON CONFLICT (branch_id, fy_id, doc_type) DO NOTHING",
            new { branchId, fyId, docType, prefix, width }, uow.Transaction);

    /// <summary>Draws the next number inside the caller's transaction, so a rolled-back save gives it back.</summary>
    public async Task<string> NextAsync(UnitOfWork uow, long branchId, long fyId, string docType)
    {
        var (prefix, width, no) = await uow.Connection.QuerySingleAsync<(string Prefix, long Width, long No)>(
            "UPDATE doc_series SET next_no = next_no + 1 WHERE branch_id = @branchId AND fy_id = @fyId AND doc_type = @docType\n" +
            "RETURNING prefix, width, next_no - 1",
            new { branchId, fyId, docType }, uow.Transaction);
        return prefix + no.ToString().PadLeft((int)width, '0');
    }
}
