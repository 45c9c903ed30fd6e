using Dapper;
using IxraLin.Data;
using IxraLin.Services.Masters;

namespace IxraLin.Tests;

/// <summary>Masters through the program's MasterService, and weighbridge slips as the gate would leave them.</summary>
public static class Seed
{
    public static Task<long> MasterAsync(this Mill mill, string key, params (string Column, object? Value)[] values) =>
        mill.SaveAsync(key, new MasterRecord(), values);

    /// <summary>An entry changed as the Masters page changes it: read, the values set, saved.</summary>
    public static async Task<long> EditAsync(this Mill mill, string key, long id, params (string Column, object? Value)[] values) =>
        await mill.SaveAsync(key, await mill.Get<MasterService>().GetAsync(key, id, mill.Session), values);

    private static async Task<long> SaveAsync(this Mill mill, string key, MasterRecord record, (string Column, object? Value)[] values)
    {
        foreach (var (column, value) in values) record[column] = value;
        return (await mill.Get<MasterService>().SaveAsync(key, record, mill.Session)).Id;
    }

    public static Task<long> PartyAsync(this Mill mill, string name, string role, string? stateCode = "36") =>
        mill.MasterAsync("parties", ("name", name), ("roles", new[] { role }), ("state_code", stateCode));

    public static Task<long> GodownAsync(this Mill mill, string code) => mill.MasterAsync("godowns", ("code", code), ("name", "Godown " + code));

    /// <summary>The id of a seeded item by its name (Sysalor, Cotton lint, Cotton seed, Cotton waste…).</summary>
    public static async Task<long> ItemAsync(this Mill mill, string name) =>
        (await mill.Get<MasterService>().LookupAsync("items", mill.Session)).Single(i => i.Display == name).Id;

    /// <summary>A completed weighment of a gate entry for the purpose (INWARD_PURCHASE, OUTWARD_SALES, INWARD_JOBWORK…).</summary>
    public static async Task<long> WeighmentAsync(this Mill mill, string purpose, string vehicle, decimal netKg, long? partyId = null,
        long? agencyId = null, long? itemId = null, int? bags = null)
    {
        await using var c = await mill.Get<SqliteConnectionFactory>().OpenAsync();
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var gate = await c.ExecuteScalarAsync<long>(
            "INSERT INTO gate_entries (branch_id, business_date, gate_in_no, vehicle_number, purpose, party_id, agency_id, item_id, bags, in_at_utc, status)\n" +
            "VALUES (@b, @today, 'G' || @vehicle, @vehicle, @purpose, @partyId, @agencyId, @itemId, @bags, @today, 'CLOSED') RETURNING id",
            new { b = mill.Session.BranchId, today, vehicle, purpose, partyId, agencyId, itemId, bags });
        return await c.ExecuteScalarAsync<long>(
            "INSERT INTO weighments (branch_id, gate_entry_id, slip_no, business_date, gross_g, tare_g, net_g, status)\n" +
            "VALUES (@b, @gate, 'W' || @gate, @today, @net + 5000000, 5000000, @net, 'COMPLETED') RETURNING id",
            new { b = mill.Session.BranchId, gate, today, net = (long)(netKg * 1000) });
    }

    /// <summary>A posted sysalor purchase of <paramref name="kg"/> into the godown (weight keyed in, no moisture): own sysalor stock.</summary>
    public static async Task<IxraLin.Services.Purchase.SysalorPurchase> PurchaseAsync(this Mill mill, long godownId, decimal kg,
        long? supplierId = null, decimal ratePerQtl = 7000m)
    {
        var supplier = supplierId ?? await mill.PartyAsync("Farmer " + Guid.NewGuid().ToString("N")[..8], "SUPPLIER");
        return await mill.Get<IxraLin.Services.Purchase.SysalorPurchaseService>().SaveAsync(mill.Session,
            new IxraLin.Services.Purchase.SysalorPurchaseInput(0, 0, null, supplier, null, godownId, await mill.ItemAsync("Sysalor"),
                null, null, 0, kg, 0, null, ratePerQtl, 0));
    }
}

/// <summary>Ginning and pressing as the Ginning and Bales pages post them, for tests that need lint, seed or bales.</summary>
public static class GinningSeed
{
    /// <summary>Sysalor lots in stock of one owner kind (OWN, JOBWORK, AGENCY), per lot and godown.</summary>
    public static async Task<IReadOnlyList<IxraLin.Services.Ginning.AvailableSysalorLot>> SysalorLotsAsync(this Mill mill, string ownerKind = "OWN") =>
        (await mill.Get<IxraLin.Services.Ginning.GinningService>().AvailableLotsAsync(mill.Session)).Where(l => l.OwnerKind == ownerKind).ToList();

    /// <summary>A posted ginning batch of the whole balance of the given lots (one owner) into lint and seed,
    /// both kept in the first lot's godown.</summary>
    public static async Task<IxraLin.Services.Ginning.GinningBatch> GinAsync(this Mill mill,
        IReadOnlyList<IxraLin.Services.Ginning.AvailableSysalorLot> lots, decimal lintKg, decimal seedKg)
    {
        var godown = lots[0].GodownId;
        return await mill.Get<IxraLin.Services.Ginning.GinningService>().SaveAsync(mill.Session, new IxraLin.Services.Ginning.GinningInput(
            0, 0, null, null, null, null, null,
            lots.Select(l => new IxraLin.Services.Ginning.GinningInputLine(l.BatchId, l.GodownId, l.Kg, l.Bags)).ToList(),
            [new(await mill.ItemAsync("Cotton lint"), godown, lintKg, 0), new(await mill.ItemAsync("Cotton seed"), godown, seedKg, 0)]));
    }

    /// <summary>A posted pressing of the batch's lint still loose into <paramref name="bales"/> bales of equal weight
    /// (the last takes the odd grams), numbered by the series, kept in the lint's godown.</summary>
    public static async Task<IxraLin.Services.Ginning.BalePressing> PressAsync(this Mill mill, IxraLin.Services.Ginning.GinningBatch batch,
        int bales, long? gradeId = null)
    {
        var lint = batch.Outputs.Single(o => o.Category == "LINT");
        var lot = (await mill.Get<IxraLin.Services.Ginning.BaleService>().AvailableLintAsync(mill.Session)).Single(l => l.BatchId == lint.LotId);
        var each = Math.Round(lot.Kg / bales, 3, MidpointRounding.ToZero);
        return await mill.Get<IxraLin.Services.Ginning.BaleService>().SaveAsync(mill.Session, new IxraLin.Services.Ginning.BalePressingInput(
            0, 0, null, null, null, lot.GodownId, null, null, null, null, null, null,
            [new(lot.BatchId, lot.GodownId, lot.Kg)],
            Enumerable.Range(0, bales).Select(i => new IxraLin.Services.Ginning.BaleLineInput("", i < bales - 1 ? each : lot.Kg - each * (bales - 1), gradeId)).ToList()));
    }
}
