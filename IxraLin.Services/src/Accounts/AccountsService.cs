using Dapper;
using IxraLin.Data;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Accounts;

/// <summary>The ledger accounts that postings go to.</summary>
public class AccountsService(SqliteConnectionFactory db, IClock clock)
{
    /// <summary>Makes sure every company has its system accounts and one account per party.</summary>
    public virtual async Task SyncAsync()
    {
        // All companies share one transaction, and CommitAsync runs only after every company is
        // done, so an exception leaves nothing committed.
        await using var uow = await UnitOfWork.BeginAsync(db);
        // One timestamp serves every account created in this run.
        var now = DbFormat.Utc(clock.UtcNow);
        foreach (var companyId in await uow.Connection.QueryAsync<long>("SELECT id FROM companies", transaction: uow.Transaction))
            await Posting.EnsureAccountsAsync(uow.Connection, uow.Transaction, companyId, now);
        await uow.CommitAsync();
    }

    public virtual async Task<IReadOnlyList<AccountInfo>> ListAccountsAsync(SessionInfo s)
    {
        DocHelpers.Require(s, "ACCOUNTS.VIEW");
        await using var c = await db.OpenAsync();
        var rows = await c.QueryAsync<(long Id, string Name, string Kind, long? PartyId, string? SystemKey, string? Village, string? Phone, long OpeningP, long IsActive, long RowVersion)>(
            "SELECT a.id, a.name, a.kind, a.party_id, a.system_key, p.village, p.phone, a.opening_p, a.is_active, a.row_version\n" +
            "FROM accounts a LEFT JOIN parties p ON p.id = a.party_id WHERE a.company_id = @CompanyId ORDER BY a.name",
            new { s.CompanyId });
        // The LEFT JOIN leaves Village and Phone null for accounts without a party. Only is_active
        // = 1 counts as active.
        return rows.Select(a => new AccountInfo(a.Id, a.Name, a.Kind, a.PartyId, a.SystemKey, a.Village, a.Phone, new Money(a.OpeningP).Rupees,
            a.IsActive == 1, a.RowVersion)).ToList();
    }
}
