/*
 * Seeds company defaults for four kinds of master data: units, GST rates, the cotton item set and
 * the current season. For each kind, EnsureAsync counts the company's rows and inserts the
 * standard set only when the count is zero. All inserts for one company run in a single unit of
 * work that is committed at the end. Units are handled before items because item rows look up the
 * QTL and NOS unit ids. EnsureForAllCompaniesAsync lists company ids and calls EnsureAsync for
 * each one in turn.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IxraLin.Data;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Masters;

/// <summary>
/// Seeds standard UOMs, GST rates, the cotton item set — Sysalor (raw cotton), lint, seed, waste,
/// short fibre, droppings and bale packing — and the current cotton season when a company has none
/// of that kind yet, so a new company is usable immediately and the owner edits rates/items later.
/// Idempotent: existing rows of each kind are never changed.
/// </summary>
public sealed class MasterDefaultsService
{
    private readonly SqliteConnectionFactory _db;
    /// <summary>
    /// The clock supplies both the created_at_utc stamp and the date used to pick the season.
    /// </summary>
    private readonly IClock _clock;

    public MasterDefaultsService(SqliteConnectionFactory db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>Seed every existing company (used right after seeding the default company).</summary>
    public async Task EnsureForAllCompaniesAsync()
    {
        await using var conn = await _db.OpenAsync();
        // The ids are materialised with ToList before looping, while this connection stays open
        // and each EnsureAsync opens its own unit of work.
        var ids = (await conn.QueryAsync<long>("SELECT id FROM companies")).ToList();
        // Each company commits separately, so if a later company fails, the companies before it
        // remain seeded.
        foreach (var id in ids) { await EnsureAsync(id); }
    }

    public async Task EnsureAsync(long companyId)
    {
        // One timestamp is taken per call, so every row seeded in this call shares the same
        // created_at_utc.
        var now = DbFormat.Utc(_clock.UtcNow);
        await using var uow = await UnitOfWork.BeginAsync(_db);
        var c = uow.Connection;
        var t = uow.Transaction;

        // Each kind is checked on its own: a company with even one unit gets no default units, yet
        // its taxes, items and season can still be seeded.
        if (await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM uoms WHERE company_id = @companyId", new { companyId }, transaction: t) == 0)
        {
            (string Code, string Name, long? Grams)[] uoms =
            [
                ("KG", "Kilogram", 1000), ("QTL", "Quintal", 100000), ("MT", "Metric tonne", 1000000),
                ("BAG", "Bag", null), ("NOS", "Numbers", null),
            ];
            // grams_per_unit is in grams: KG is 1000, QTL 100000 and MT 1000000. BAG and NOS stay
            // null as count units, matching the catalog help text.
            foreach (var (code, name, grams) in uoms)
            {
                await c.ExecuteAsync(
                    "INSERT INTO uoms (company_id, code, name, grams_per_unit, created_at_utc) " +
                    "VALUES (@companyId, @code, @name, @grams, @now)",
                    new { companyId, code, name, grams, now }, transaction: t);
            }
        }

        if (await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM taxes WHERE company_id = @companyId", new { companyId }, transaction: t) == 0)
        {
            (string Name, int Bp)[] taxes = [("GST Nil / Exempt", 0), ("GST 5%", 500), ("GST 12%", 1200), ("GST 18%", 1800)];
            // The rates are stored in hundredths of a percent, so 1800 means 18%. cess_rate_bp and
            // effective_from are not written.
            foreach (var (name, bp) in taxes)
            {
                await c.ExecuteAsync(
                    "INSERT INTO taxes (company_id, name, gst_rate_bp, created_at_utc) VALUES (@companyId, @name, @bp, @now)",
                    new { companyId, name, bp, now }, transaction: t);
            }
        }

        if (await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM items WHERE company_id = @companyId", new { companyId }, transaction: t) == 0)
        {
            // These reads run on transaction t, so units inserted earlier in this same call are
            // visible here.
            var qtl = await c.ExecuteScalarAsync<long>(
                "SELECT id FROM uoms WHERE company_id = @companyId AND code = 'QTL'",
                new { companyId }, transaction: t);
            var nos = await c.ExecuteScalarAsync<long>(
                "SELECT id FROM uoms WHERE company_id = @companyId AND code = 'NOS'",
                new { companyId }, transaction: t);

            (string Code, string Name, string Category, long Uom)[] items =
            [
                ("I00001", "Sysalor", "SYSALOR", qtl),
                ("I00002", "Cotton lint", "LINT", qtl),
                ("I00003", "Cotton seed", "COTTON_SEED", qtl),
                ("I00004", "Cotton waste", "WASTE", qtl),
                ("I00005", "Short fibre", "SHORT_FIBRE", qtl),
                ("I00006", "Droppings", "DROPPINGS", qtl),
                ("I00007", "Bale packing", "PACKING", nos),
            ];
            // The category values match ItemCategories codes, so each seeded item shows a listed
            // category.
            foreach (var (code, name, category, uom) in items)
            {
                // track_batches is 1 for every seeded item except the PACKING one.
                await c.ExecuteAsync(
                    "INSERT INTO items (company_id, code, name, category, base_uom_id, track_batches, created_at_utc) " +
                    "VALUES (@companyId, @Code, @Name, @Category, @Uom, @track, @now)",
                    new { companyId, Code = code, Name = name, Category = category, Uom = uom,
                          track = category == "PACKING" ? 0 : 1, now },
                    transaction: t);
            }
        }

        if (await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM seasons WHERE company_id = @companyId", new { companyId }, transaction: t) == 0)
        {
            // The date is the clock's UTC time converted to the machine's local zone before the
            // month is read.
            var today = DateOnly.FromDateTime(_clock.UtcNow.ToLocalTime());
            // The cotton season runs 1 October to 30 September; label it by its start year.
            var startYear = today.Month >= 10 ? today.Year : today.Year - 1;
            // The label is the start year Y, a hyphen and the last two digits of Y+1, zero-padded
            // by :00, so a start year of 2099 yields "2099-00".
            var name = $"{startYear}-{(startYear + 1) % 100:00}";
            await c.ExecuteAsync(
                "INSERT INTO seasons (company_id, name, from_date, to_date, created_at_utc) " +
                "VALUES (@companyId, @name, @from, @to, @now)",
                new { companyId, name, from = $"{startYear}-10-01", to = $"{startYear + 1}-09-30", now }, transaction: t);
        }

        // All four kinds are committed together here; if any earlier statement throws, execution
        // never reaches this commit.
        await uow.CommitAsync();
    }
}
