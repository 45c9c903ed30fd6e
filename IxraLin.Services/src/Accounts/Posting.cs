/*
 * Turns a saved sysalor purchase, sales invoice, job-work bill or agency bill into a double-entry
 * voucher inside the caller's SQLite transaction. Each Post method reads its bill joined to its
 * branch to learn the company, runs EnsureAccountsAsync, resolves account ids, builds debit/credit
 * lines in paise and a narration, then hands everything to WriteAsync. WriteAsync finds the
 * voucher by source document type and id, cancelling it when the bill is not POSTED and otherwise
 * inserting or updating it. WriteLinesAsync then drops zero lines, refuses an unbalanced set and
 * replaces the voucher's lines.
 */
using Dapper;
using IxraLin.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace IxraLin.Services.Accounts;

/// <summary>
/// Sysalor voucher rules: sysalor purchase, sales, and job-work/ginning bills each post a
/// balanced voucher through the shared voucher engine. Amounts are in paise (<see cref="Domain.Money"/>).
///
/// Voucher layout for a sysalor purchase (the credit purchase model: charges and hamali are
/// recovered from the supplier, brokerage is paid to the broker, the broker's advance is cut):
///   Dr Sysalor purchase            [taxable = amount_p − quality deduction]
///   Cr Supplier                  [payable_p]
///   Cr Hamali recovered  (income)
///   Cr Charges recovered         [transport + other charges]
///   Dr / Cr Round off
///   Dr Brokerage (expense) / Cr Broker   [if commission]
///   Dr Supplier / Cr advance account     [if advance]
/// </summary>
internal static class Posting
{
    // system key → (name, kind) — created for every company
    public static readonly (string Key, string Name, string Kind)[] SystemAccounts =
    {
        ("CASH", "Cash", "CASH"),
        ("PURCHASE", "Sysalor purchase", "PURCHASE"),
        ("SALES", "Sales", "SALES"),
        ("CGST_OUT", "Output CGST", "DUTIES_TAXES"),
        ("SGST_OUT", "Output SGST", "DUTIES_TAXES"),
        ("IGST_OUT", "Output IGST", "DUTIES_TAXES"),
        ("HAMALI_RECOVERED", "Hamali recovered", "INDIRECT_INCOME"),
        ("CHARGES_RECOVERED", "Charges recovered from suppliers", "INDIRECT_INCOME"),
        ("BROKERAGE", "Brokerage / commission", "DIRECT_EXPENSE"),
        ("ROUND_OFF", "Round off", "INDIRECT_EXPENSE"),
        ("JOBWORK_INCOME", "Job work charges (ginning / pressing)", "DIRECT_INCOME"),
        ("SEED_PURCHASE", "Cotton seed purchase (job work)", "PURCHASE"),
        ("AGENCY_INCOME", "Ginning & pressing charges (CCI / agency)", "DIRECT_INCOME"),
        ("AGENCY_RECOVERY", "Outturn shortfall / recoveries (CCI / agency)", "DIRECT_EXPENSE"),
    };

    /// <summary>
    /// Idempotent account seeding for one company. Each system key is inserted only if the company
    /// lacks it, and every party of the company with no account gets a PARTY account. All party
    /// account names are then refreshed from the parties table. It must run before any
    /// SystemAccountAsync or PartyAccountAsync lookup, or a new party or system key would have no
    /// row to find.
    /// </summary>
    public static async Task EnsureAccountsAsync(SqliteConnection c, SqliteTransaction tx, long companyId, string now)
    {
        // The NOT EXISTS guard matches on company and system_key, so a rerun adds only keys
        // missing for that company and never changes the name or kind of an existing system
        // account.
        foreach (var (key, name, kind) in SystemAccounts)
            await c.ExecuteAsync(
                @"INSERT INTO accounts (company_id, name, kind, system_key, created_at_utc)
SELECT @companyId, @name, @kind, @key, @now
WHERE NOT EXISTS (SELECT 1 FROM accounts WHERE company_id = @companyId AND system_key = @key)",
                new { companyId, name, kind, key, now }, tx);

        // One account per party — contacts are the source of truth.
        await c.ExecuteAsync(
            @"INSERT INTO accounts (company_id, name, kind, party_id, created_at_utc)
SELECT p.company_id, p.name, 'PARTY', p.id, @now FROM parties p
WHERE p.company_id = @companyId AND NOT EXISTS (SELECT 1 FROM accounts a WHERE a.party_id = p.id)",
            new { companyId, now }, tx);
        // Party account names follow the contact, so a renamed party shows its new name each time
        // this runs. System accounts have no party_id and keep their seeded names.
        await c.ExecuteAsync(
            "UPDATE accounts SET name = (SELECT name FROM parties p WHERE p.id = accounts.party_id) WHERE company_id = @companyId AND party_id IS NOT NULL",
            new { companyId }, tx);
    }

    /// <summary>
    /// Returns the account id for a system key within one company; keys must be spelled exactly as
    /// in SystemAccounts.
    /// </summary>
    public static async Task<long> SystemAccountAsync(SqliteConnection c, SqliteTransaction tx, long companyId, string key) =>
        await c.ExecuteScalarAsync<long>(
            "SELECT id FROM accounts WHERE company_id = @companyId AND system_key = @key",
            new { companyId, key }, tx);

    /// <summary>
    /// Looks up the account by party id alone, with no company filter, and relies on the PARTY
    /// account that EnsureAccountsAsync creates.
    /// </summary>
    public static async Task<long> PartyAccountAsync(SqliteConnection c, SqliteTransaction tx, long partyId) =>
        await c.ExecuteScalarAsync<long>("SELECT id FROM accounts WHERE party_id = @partyId", new { partyId }, tx);

    /// <summary>
    /// The lines balance only when payable_p = amount_p − quality deduction − hamali − transport −
    /// other charges + round_off_p. Example: amount 100000, deduction 2000, hamali 1500, transport
    /// 3000, other 500, round-off +50 gives payable 93050, and Dr 98000 + 50 = Cr 93050 + 1500 +
    /// 3500. Any other payable makes WriteLinesAsync throw.
    /// </summary>
    public static async Task PostSysalorPurchaseAsync(SqliteConnection c, SqliteTransaction tx, long billId, long? userId, string now)
    {
        // Columns map to the tuple by position, so the SELECT order must match the field order.
        // QuerySingleAsync throws when the bill id matches no row.
        var b = await c.QuerySingleAsync<( // company for account seeding
            long BranchId, long CompanyId, long FyId, string No, string Date,
            long SupplierId, long? BrokerId, string? Vehicle, long NetG, long Rate,
            long Amount, long QualDed, long Hamali, long Transport, long OtherChg, long RoundOff, long Payable,
            long Brokerage, long Advance, long? AdvAcc, string Status)>(
            @"SELECT kp.branch_id, br.company_id, kp.fy_id, kp.bill_no, kp.bill_date, kp.supplier_id, kp.broker_id, kp.vehicle_number, kp.net_g,
       kp.effective_rate_p, kp.amount_p, kp.quality_deduction_p, kp.hamali_p, kp.transport_p, kp.other_charges_p, kp.round_off_p, kp.payable_p,
       kp.broker_commission_p, kp.advance_p, kp.advance_account_id, kp.status
FROM sysalor_purchases kp JOIN branches br ON br.id = kp.branch_id WHERE kp.id = @billId",
            new { billId }, tx);

        // Must come before the account lookups below.
        await EnsureAccountsAsync(c, tx, b.CompanyId, now);
        var lines = new List<(long acc, long dr, long cr)>();
        var seller = await PartyAccountAsync(c, tx, b.SupplierId); // debited on advance settlement, credited on purchase

        // Purchase is booked net of the quality deduction, which gets no line of its own; it
        // lowers both the cost and what the supplier is owed.
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "PURCHASE"), b.Amount - b.QualDed, 0));
        lines.Add((seller, 0, b.Payable));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "HAMALI_RECOVERED"), 0, b.Hamali));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "CHARGES_RECOVERED"), 0, b.Transport + b.OtherChg));
        // A positive round-off is a debit and a negative one a credit: +50 gives (50, 0) and −30
        // gives (0, 30). Zero gives a zero line, which WriteLinesAsync drops.
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "ROUND_OFF"), Math.Max(b.RoundOff, 0), Math.Max(-b.RoundOff, 0)));
        // The brokerage pair balances on its own. A commission with no broker id posts nothing and
        // still leaves the voucher balanced.
        if (b.Brokerage > 0 && b.BrokerId is { } broker)
        {
            lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "BROKERAGE"), b.Brokerage, 0));
            lines.Add((await PartyAccountAsync(c, tx, broker), 0, b.Brokerage));
        }
        // The advance debits the supplier and credits the chosen advance account, cutting what
        // stays payable. It needs both a positive advance and an advance account id.
        if (b.Advance > 0 && b.AdvAcc is { } adv)
        {
            lines.Add((seller, b.Advance, 0));
            lines.Add((adv, 0, b.Advance));
        }

        var narration = $"Sysalor bill {b.No}{(b.Vehicle is null ? "" : " · " + b.Vehicle)}"
                        + $" · {new Domain.Weight(b.NetG).Quintals:0.00} qtl @ {new Domain.Money(b.Rate)}"
                        + (b.Advance > 0 ? $" · advance {new Domain.Money(b.Advance)}" : "");
        // The voucher amount is the supplier payable before any advance is cut.
        await WriteAsync(c, tx, "PURCHASE", billId, "PURCHASE",
            b.BranchId, b.FyId, b.No, b.Date, b.Payable, narration, b.Status, lines, userId, now);
    }

    /// <summary>
    /// Balance needs total_p = taxable + CGST + SGST + IGST + round_off_p. Example: taxable 100000,
    /// CGST 2500, SGST 2500 and round-off −40 give total 104960. The round-off line becomes Dr 40,
    /// so both sides reach 105000.
    /// </summary>
    public static async Task PostSalesAsync(SqliteConnection c, SqliteTransaction tx, long invoiceId, long? userId, string now)
    {
        var s = await c.QuerySingleAsync<(
            long BranchId, long CompanyId, long FyId, string No, string Date, long CustId, string? Vehicle,
            long Taxable, long Cgst, long Sgst, long Igst, long RoundOff, long Total, string Status)>(
            @"SELECT si.branch_id, br.company_id, si.fy_id, si.invoice_no, si.invoice_date, si.customer_id, si.vehicle_number,
       si.taxable_p, si.cgst_p, si.sgst_p, si.igst_p, si.round_off_p, si.total_p, si.status
FROM sales_invoices si JOIN branches br ON br.id = si.branch_id WHERE si.id = @invoiceId",
            new { invoiceId }, tx);

        await EnsureAccountsAsync(c, tx, s.CompanyId, now);
        var lines = new List<(long acc, long dr, long cr)>();
        lines.Add((await PartyAccountAsync(c, tx, s.CustId), s.Total, 0));
        lines.Add((await SystemAccountAsync(c, tx, s.CompanyId, "SALES"), 0, s.Taxable));
        lines.Add((await SystemAccountAsync(c, tx, s.CompanyId, "CGST_OUT"), 0, s.Cgst));
        lines.Add((await SystemAccountAsync(c, tx, s.CompanyId, "SGST_OUT"), 0, s.Sgst));
        lines.Add((await SystemAccountAsync(c, tx, s.CompanyId, "IGST_OUT"), 0, s.Igst));
        // A positive round-off is credited here, the reverse of the sysalor purchase.
        lines.Add((await SystemAccountAsync(c, tx, s.CompanyId, "ROUND_OFF"), Math.Max(-s.RoundOff, 0), Math.Max(s.RoundOff, 0)));

        var narration = $"Sales invoice {s.No}" + (s.Vehicle is null ? "" : " · " + s.Vehicle);
        await WriteAsync(c, tx, "SALES", invoiceId, "SALES",
            s.BranchId, s.FyId, s.No, s.Date, s.Total, narration, s.Status, lines, userId, now);
    }

    /// <summary>
    /// Ginning/pressing job-work bill (credit sales model): Dr party (gross incl. GST) for the
    /// total charges + Cr job-work income (taxable) + Cr output tax, and — when the mill bought
    /// the farmer's seed — Dr cotton seed / Cr party.
    /// </summary>
    public static async Task PostJobWorkBillAsync(SqliteConnection c, SqliteTransaction tx, long billId, long? userId, string now)
    {
        var b = await c.QuerySingleAsync<(
            long BranchId, long CompanyId, long FyId, string No, string Date, long PartyId,
            long Taxable, long Cgst, long Sgst, long Igst, long Seed, long RoundOff, long Net,
            long SysalorG, long Bales, string Status)>(
            @"SELECT jb.branch_id, br.company_id, jb.fy_id, jb.bill_no, jb.bill_date, jb.party_id, jb.taxable_p, jb.cgst_p, jb.sgst_p, jb.igst_p,
       jb.seed_p, jb.round_off_p, jb.net_p, jb.sysalor_g, jb.bale_count, jb.status
FROM jobwork_bills jb JOIN branches br ON br.id = jb.branch_id WHERE jb.id = @billId",
            new { billId }, tx);

        await EnsureAccountsAsync(c, tx, b.CompanyId, now);
        var lines = new List<(long acc, long dr, long cr)>();
        // The bill is one receivable. A credit note carries a negative net and flips the
        // debit/credit so the receivable shrinks instead of growing.
        var head = await PartyAccountAsync(c, tx, b.PartyId);
        // Net = taxable + taxes − seed + round_off_p, so seed can also make it negative. Example:
        // taxable 50000, CGST 4500, SGST 4500, seed 70000 gives net −11000. The party is then
        // credited 11000, and Dr 70000 = Cr 50000 + 9000 + 11000.
        lines.Add((head, Math.Max(b.Net, 0), Math.Max(-b.Net, 0)));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "JOBWORK_INCOME"), 0, b.Taxable));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "CGST_OUT"), 0, b.Cgst));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "SGST_OUT"), 0, b.Sgst));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "IGST_OUT"), 0, b.Igst));
        // Seed bought from the party is a debit that offsets the receivable; a zero seed amount
        // leaves a line that is dropped.
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "SEED_PURCHASE"), b.Seed, 0));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "ROUND_OFF"), Math.Max(-b.RoundOff, 0), Math.Max(b.RoundOff, 0)));

        var narration = $"Job work bill {b.No}"
                        + (b.SysalorG <= 0 ? "" : $" · ginning {new Domain.Weight(b.SysalorG).Quintals:0.00} qtl")
                        + (b.Bales > 0 ? $" · pressing {b.Bales} bales" : "")
                        + (b.Seed > 0 ? $" · seed bought {new Domain.Money(b.Seed)}" : "");
        // Job-work bills use the SALES voucher type under their own source type. The absolute net
        // is stored, so a negative net still gives a positive voucher amount.
        await WriteAsync(c, tx, "JOBWORK_BILL", billId, "SALES",
            b.BranchId, b.FyId, b.No, b.Date, Math.Abs(b.Net), narration, b.Status, lines, userId, now);
    }

    /// <summary>
    /// Ginning &amp; pressing bill for a CCI / agency party — the same model as job work:
    /// Dr/Cr party (net), Cr service income and output tax, Dr recoveries (outturn shortfall etc.),
    /// Dr cotton seed when the mill bought the farmer's seed, Dr/Cr round-off.
    /// </summary>
    public static async Task PostAgencyBillAsync(SqliteConnection c, SqliteTransaction tx, long billId, long? userId, string now)
    {
        // Balance needs net_p = taxable + taxes − deduction − seed + round_off_p, the job-work
        // rule with the recovery as one more debit.
        var b = await c.QuerySingleAsync<(
            long BranchId, long CompanyId, long FyId, string No, string Date, long PartyId,
            long Taxable, long Cgst, long Sgst, long Igst, long Deduction, long Seed, long RoundOff, long Net,
            long SysalorG, long Bales, string Status)>(
            @"SELECT ab.branch_id, br.company_id, ab.fy_id, ab.bill_no, ab.bill_date, ab.party_id, ab.taxable_p, ab.cgst_p, ab.sgst_p, ab.igst_p,
       ab.deduction_p, ab.seed_p, ab.round_off_p, ab.net_p, ab.sysalor_g, ab.bale_count, ab.status
FROM agency_bills ab JOIN branches br ON br.id = ab.branch_id WHERE ab.id = @billId",
            new { billId }, tx);

        await EnsureAccountsAsync(c, tx, b.CompanyId, now);
        var lines = new List<(long acc, long dr, long cr)>();
        var head = await PartyAccountAsync(c, tx, b.PartyId);
        lines.Add((head, Math.Max(b.Net, 0), Math.Max(-b.Net, 0)));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "AGENCY_INCOME"), 0, b.Taxable));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "CGST_OUT"), 0, b.Cgst));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "SGST_OUT"), 0, b.Sgst));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "IGST_OUT"), 0, b.Igst));
        // The recovery is an expense debit, so it lowers the net for the party just as seed does.
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "AGENCY_RECOVERY"), b.Deduction, 0));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "SEED_PURCHASE"), b.Seed, 0));
        lines.Add((await SystemAccountAsync(c, tx, b.CompanyId, "ROUND_OFF"), Math.Max(-b.RoundOff, 0), Math.Max(b.RoundOff, 0)));

        var narration = $"Agency G&P bill {b.No}"
                        + (b.SysalorG <= 0 ? "" : $" · ginning {new Domain.Weight(b.SysalorG).Quintals:0.00} qtl")
                        + (b.Bales > 0 ? $" · pressing {b.Bales} bales" : "")
                        + (b.Deduction > 0 ? $" · less recovery {new Domain.Money(b.Deduction)}" : "")
                        + (b.Seed > 0 ? $" · seed bought {new Domain.Money(b.Seed)}" : "");
        // Source type AGENCY_BILL keeps agency vouchers apart from job-work vouchers even when
        // both bills share an id.
        await WriteAsync(c, tx, "AGENCY_BILL", billId, "SALES",
            b.BranchId, b.FyId, b.No, b.Date, Math.Abs(b.Net), narration, b.Status, lines, userId, now);
    }

    /// <summary>
    /// Shared last step of every Post method. It uses the caller's transaction tx, so the voucher
    /// row and its lines are written together with whatever else the caller does in tx.
    /// </summary>
    private static async Task WriteAsync(SqliteConnection c, SqliteTransaction tx, string sourceType, long sourceId,
        string voucherType, long branchId, long fyId, string no, string date, long amountP, string narration,
        string status, List<(long acc, long dr, long cr)> lines, long? userId, string now)
    {
        var existing = await c.ExecuteScalarAsync<long?>(
            "SELECT id FROM vouchers WHERE source_doc_type = @sourceType AND source_doc_id = @sourceId",
            new { sourceType, sourceId }, tx);

        // Only the exact string POSTED counts as final; every other status takes the cancel path.
        if (status != "POSTED")
        {
            // bill not final → no live voucher
            if (existing is not null)
                await c.ExecuteAsync(
                    "UPDATE vouchers SET status = 'CANCELLED', modified_by = @userId, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @existing",
                    new { userId, now, existing }, tx);
            // Returns before any line work, so a bill that is not posted never reaches the balance
            // check. A cancelled voucher keeps its stored lines; only its status, audit fields and
            // row_version change.
            return;
        }

        // The first post inserts the voucher with its number, branch, year and type. Later posts
        // update only date, amount, narration and status, which brings a cancelled voucher back to
        // POSTED.
        if (existing is null)
            existing = await c.ExecuteScalarAsync<long>(
                @"INSERT INTO vouchers (branch_id, fy_id, voucher_no, voucher_date, voucher_type, source_doc_type, source_doc_id, amount_p, narration, created_by, created_at_utc)
VALUES (@branchId, @fyId, @no, @date, @voucherType, @sourceType, @sourceId, @amountP, @narration, @userId, @now) RETURNING id",
                new { branchId, fyId, no, date, voucherType, sourceType, sourceId, amountP, narration, userId, now }, tx);
        else
            await c.ExecuteAsync(
                @"UPDATE vouchers SET voucher_date = @date, amount_p = @amountP, narration = @narration, status = 'POSTED',
    modified_by = @userId, modified_at_utc = @now, row_version = row_version + 1 WHERE id = @existing",
                new { existing, date, amountP, narration, userId, now }, tx);

        // Runs after the voucher row is written, so an unbalanced line set throws here with that
        // row change already made in tx.
        await WriteLinesAsync(c, tx, existing.Value, lines);
    }

    /// <summary>
    /// Replaces a voucher's lines as a whole. It is public, so the same balance rule also applies
    /// to callers outside this class.
    /// </summary>
    public static async Task WriteLinesAsync(SqliteConnection c, SqliteTransaction tx, long voucherId,
        IEnumerable<(long acc, long dr, long cr)> lines)
    {
        // zero-amount lines (e.g. no output tax on exempt service) are dropped, not stored
        var real = lines.Where(l => l.dr != 0 || l.cr != 0).ToList();
        // The check runs before the delete, so an unbalanced set leaves the stored lines
        // untouched. An empty or all-zero set passes as 0 = 0 and leaves the voucher with no
        // lines.
        if (real.Sum(l => l.dr) != real.Sum(l => l.cr))
            throw new InvalidOperationException(
                $"Voucher {voucherId} does not balance (Dr {real.Sum(l => l.dr)} ≠ Cr {real.Sum(l => l.cr)}).");

        // Delete-then-insert rather than a diff, so reposting a bill with changed amounts leaves
        // no stale lines.
        await c.ExecuteAsync("DELETE FROM voucher_lines WHERE voucher_id = @voucherId", new { voucherId }, tx);
        foreach (var (acc, dr, cr) in real)
            await c.ExecuteAsync(
                "INSERT INTO voucher_lines (voucher_id, account_id, debit_p, credit_p) VALUES (@voucherId, @account, @dr, @cr)",
                new { voucherId, account = acc, dr, cr }, tx);
    }
}
