/*
 * Holds the fixed list of master definitions that the generic master screen works from. Each entry
 * pairs a key with a title, a menu group, a scope and its fields, plus optional extras such as an
 * auto-code prefix, display and sort columns, or an OnSaving hook. The key constants tie entries
 * together: lookup fields name their target master by key, and Get resolves a definition from a
 * key. The Code and Name factories build the repeated code and name columns with shared length
 * limits. ItemCategories is also the code list that MasterDefaultsService writes into seeded
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Masters;

/// <summary>
/// The registry of company master data managed by the generic master screen: keys, screens, columns,
/// lookups and per-master hooks. Bases (UOMs and taxes) are seeded per company by
/// <see cref="MasterDefaultsService"/>.
/// </summary>
public static class MasterCatalog
{
    /// <summary>
    /// Each key appears as the definition's Key, which Get matches, and as the LookupMaster target
    /// of fields in other masters, so renaming one changes both what Get accepts and what those
    /// lookups point to.
    /// </summary>
    public const string Parties = "parties";
    public const string Vehicles = "vehicles";
    public const string Drivers = "drivers";
    public const string Agencies = "agencies";

    public const string Items = "items";
    public const string Varieties = "varieties";
    public const string Grades = "grades";
    /// <summary>
    /// These two keys are snake_case, unlike their display titles "Bag types" and "Packing sizes";
    /// code and lookups must use these exact strings.
    /// </summary>
    public const string BagTypes = "bag_types";
    public const string PackingSizes = "packing_sizes";

    /// <summary>
    /// MasterDefaultsService seeds these two masters for each company, and the Items master
    /// requires a Uoms lookup and offers a Taxes lookup.
    /// </summary>
    public const string Uoms = "uoms";
    public const string Taxes = "taxes";
    public const string Godowns = "godowns";

    /// <summary>
    /// Machines and Shifts, like Godowns, are defined with MasterScope.Branch, while Seasons and
    /// every other master use MasterScope.Company.
    /// </summary>
    public const string Machines = "machines";
    public const string Shifts = "shifts";
    public const string Seasons = "seasons";

    /// <summary>
    /// The first value of each option is the stored code. The Parties roles field is a MultiChoice
    /// backed by ChildTable("party_roles", "party_id", "role"), so a party can hold several of
    /// these codes at once.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> PartyRoles =
    [
        new("SUPPLIER", "Supplier"), new("FARMER", "Farmer"), new("BROKER", "Broker / Commission agent"),
        new("CUSTOMER", "Customer / Buyer"), new("JOBWORK", "Job work party"),
        new("TRANSPORTER", "Transporter"), new("OTHER", "Other"),
    ];

    /// <summary>
    /// MasterDefaultsService writes the first value of these options ("SYSALOR", "PACKING" and so on)
    /// into items.category, so renaming a code leaves seeded items with a category that is no
    /// longer listed.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> ItemCategories =
    [
        new("SYSALOR", "Sysalor (raw cotton)"), new("LINT", "Cotton lint (bales)"),
        new("COTTON_SEED", "Cotton seed"), new("WASTE", "Cotton waste"), new("SHORT_FIBRE", "Short fibre"),
        new("DROPPINGS", "Droppings"), new("PACKING", "Packing material (bale wrap, hoops)"),
        new("CONSUMABLE", "Consumable"), new("OTHER", "Other"),
    ];

    /// <summary>
    /// Get scans this list in order with FirstOrDefault, so if two entries shared a key the earlier
    /// one would win. Weight fields use _g columns with kg labels, and the seeder writes 1000
    /// grams_per_unit for KG, so these columns hold grams. Percent fields use _bp columns, and the
    /// seeder writes 500 for "GST 5%", so these columns hold hundredths of a percent.
    /// </summary>
    public static readonly IReadOnlyList<MasterDefinition> All =
    [
        // -------- Parties & transport --------
        new(Parties, "Parties", "Parties & transport",
            Parties,
            MasterScope.Company, new[]
            {
                Code(required: false) with { Help = "Leave blank to auto-generate" },
                Name("Party name"),
                new MasterField("roles", "Party type", FieldKind.MultiChoice)
                {
                    Required = true, Options = PartyRoles,
                    Child = new ChildTable("party_roles", "party_id", "role"),
                },
                new MasterField("phone", "Mobile", FieldKind.Phone),
                new MasterField("village", "Village / town", FieldKind.Text),
                new MasterField("district", "District", FieldKind.Text) { ShowInList = false },
                new MasterField("address", "Address", FieldKind.MultiLineText) { ShowInList = false, MaxLength = 400 },
                new MasterField("state_code", "State code", FieldKind.Code)
                { ShowInList = false, MaxLength = 2, Help = "GST state code, e.g. 36 for Telangana" },
                new MasterField("gstin", "GSTIN", FieldKind.Gstin) { ShowInList = false },
                new MasterField("pan", "PAN", FieldKind.Pan) { ShowInList = false },
                new MasterField("email", "Email", FieldKind.Email) { ShowInList = false },
                new MasterField("credit_days", "Credit days", FieldKind.Integer)
                { ShowInList = false, Min = 0, Max = 365 },
                new MasterField("aadhaar_last4", "Aadhaar (last 4 digits)", FieldKind.Text)
                { ShowInList = false, MaxLength = 4, Validate = LastFourDigits, Help = "Only the last 4 digits are stored" },
                new MasterField("broker_commission_bp", "Broker commission %", FieldKind.Percent)
                { ShowInList = false, Min = 0, Max = 100 },
                new MasterField("bank_account_holder", "Bank account holder", FieldKind.Text) { ShowInList = false },
                new MasterField("bank_account_no", "Bank account no.", FieldKind.Text) { ShowInList = false, MaxLength = 20 },
                new MasterField("bank_ifsc", "IFSC", FieldKind.Ifsc) { ShowInList = false },
                new MasterField("bank_name", "Bank name", FieldKind.Text) { ShowInList = false },
                new MasterField("bank_branch", "Bank branch", FieldKind.Text) { ShowInList = false },
            })
        { AutoCodePrefix = "P", SecondaryDisplayColumn = "village" },

        new(Vehicles, "Vehicles", "Parties & transport",
            Vehicles,
            MasterScope.Company, new[]
            {
                new MasterField("number", "Vehicle number", FieldKind.Code)
                { Required = true, Unique = true, MaxLength = 15, Help = "Spaces and hyphens are removed: AP12AB1234" },
                new MasterField("vehicle_type", "Type", FieldKind.Choice)
                {
                    Required = true,
                    Options = new ChoiceOption[]
                    {
                        new("LORRY", "Lorry"), new("TRACTOR", "Tractor"), new("MINI_TRUCK", "Mini truck"),
                        new("TEMPO", "Tempo / auto"), new("OTHER", "Other"),
                    },
                },
                new MasterField("owner_party_id", "Owner", FieldKind.Lookup) { LookupMaster = Parties },
                new MasterField("transporter_party_id", "Transporter", FieldKind.Lookup)
                { LookupMaster = Parties, ShowInList = false },
                new MasterField("driver_id", "Regular driver", FieldKind.Lookup) { LookupMaster = Drivers, ShowInList = false },
                new MasterField("capacity_g", "Capacity (kg)", FieldKind.Weight) { ShowInList = false, Min = 0 },
                new MasterField("fixed_tare_g", "Fixed tare (kg)", FieldKind.Weight)
                { Min = 0, Help = "Used for pre-tare weighment; captured from the weighbridge in the weighment screen" },
            })
        {
            // Vehicles have no name field, so the unique, required number column serves as both
            // the display and the sort column.
            DisplayColumn = "number", SortColumn = "number",
            OnSaving = ctx =>
            {
                // Record when the fixed tare was captured or changed.
                var fixedTare = ctx.OldDb is not null && ctx.OldDb.TryGetValue("fixed_tare_g", out var oldTare) ? oldTare : null;
                // OldDb is null when a vehicle is first saved, so fixedTare stays null and any
                // tare entered on creation counts as a change.
                ctx.NewDb.TryGetValue("fixed_tare_g", out var newTare);
                // Both values are compared as text, so equal values that arrive as different
                // runtime types count as unchanged. Convert.ToString turns null into an empty
                // string, so clearing a tare still counts as a change.
                if (!Equals(System.Convert.ToString(fixedTare), System.Convert.ToString(newTare)))
                {
                    // A new or changed tare is stamped with ctx.UtcNow in DbFormat.Utc form, and a
                    // cleared tare clears the stamp, so the timestamp never outlives the tare it
                    // describes.
                    ctx.NewDb["fixed_tare_at_utc"] = newTare is null ? null : DbFormat.Utc(ctx.UtcNow);
                }
            },
        },

        new(Drivers, "Drivers", "Parties & transport", Drivers, MasterScope.Company, new[]
        {
            Name("Driver name"),
            new MasterField("phone", "Mobile", FieldKind.Phone),
            new MasterField("licence_no", "Licence no.", FieldKind.Code) { MaxLength = 20 },
            new MasterField("licence_valid_to", "Licence valid to", FieldKind.Date),
        }),

        new(Agencies, "Agencies (CCI)", "Parties & transport", Agencies, MasterScope.Company, new[]
        {
            Code(), Name("Agency name"),
            new MasterField("agency_type", "Agency type", FieldKind.Choice)
            {
                Required = true,
                Options = new ChoiceOption[]
                {
                    new("CCI", "Cotton Corporation of India"), new("STATE_MARKETING", "State marketing federation"),
                    new("OTHER", "Other"),
                },
            },
            new MasterField("contact_person", "Contact person", FieldKind.Text),
            new MasterField("phone", "Phone", FieldKind.Phone),
            new MasterField("address", "Address", FieldKind.MultiLineText) { ShowInList = false, MaxLength = 400 },
            new MasterField("party_id", "Billing party", FieldKind.Lookup)
            {
                LookupMaster = Parties,
                Help = "G&P bills to this agency are posted to this party's ledger and use its GSTIN / state",
            },
        }),

        // -------- Products --------
        new(Items, "Items / products", "Products", Items, MasterScope.Company, new MasterField[]
        {
            Code(required: false) with { Help = "Leave blank to auto-generate" },
            Name("Item name"),
            new MasterField("category", "Category", FieldKind.Choice) { Required = true, Options = ItemCategories },
            new MasterField("base_uom_id", "Unit", FieldKind.Lookup) { Required = true, LookupMaster = Uoms },
            new MasterField("hsn_code", "HSN code", FieldKind.Code) { MaxLength = 8 },
            new MasterField("tax_id", "GST", FieldKind.Lookup) { LookupMaster = Taxes },
            new MasterField("track_batches", "Track batches / lots", FieldKind.Bool) { ShowInList = false },
            new MasterField("min_stock_g", "Minimum stock (kg)", FieldKind.Weight) { ShowInList = false, Min = 0 },
        })
        { AutoCodePrefix = "I" },

        new(Varieties, "Cotton varieties", "Products", Varieties, MasterScope.Company, new[]
        {
            new MasterField("kind", "Kind", FieldKind.Choice)
            {
                // Kind is required but hidden from the list; it only separates cotton varieties
                // from others.
                Required = true, ShowInList = false,
                Options = new ChoiceOption[] { new("COTTON", "Cotton"), new("OTHER", "Other") },
            },
            Code(required: true, unique: false), Name("Variety name"),
        }),

        new(Grades, "Grades (bale / sysalor)", "Products", Grades, MasterScope.Company, new[]
        {
            new MasterField("applies_to", "Applies to", FieldKind.Choice)
            {
                // The applies_to codes LINT, SYSALOR, COTTON_SEED and OTHER reuse codes from
                // ItemCategories, so a grade's target matches an item category code.
                Required = true,
                Options = new ChoiceOption[]
                {
                    new("LINT", "Lint bales"), new("SYSALOR", "Sysalor"), new("COTTON_SEED", "Cotton seed"), new("OTHER", "Other"),
                },
            },
            Name("Grade"),
        }),

        new(BagTypes, "Bag types", "Products", BagTypes, MasterScope.Company, new[]
        {
            Name("Bag type", unique: true),
            new MasterField("tare_g", "Empty bag weight (kg)", FieldKind.Weight) { Required = true, Min = 0, Max = 5 },
            new MasterField("ownership", "Belongs to", FieldKind.Choice)
            {
                Required = true,
                Options = new ChoiceOption[] { new("OWN", "Mill (own bags)"), new("PARTY", "Party"), new("AGENCY", "Agency (CCI)") },
            },
        }),

        new(PackingSizes, "Packing sizes", "Products", PackingSizes, MasterScope.Company, new[]
        {
            Name("Packing name", unique: true),
            new MasterField("net_g", "Net weight per bag (kg)", FieldKind.Weight) { Required = true, Min = 0.001m },
            new MasterField("bag_type_id", "Bag type", FieldKind.Lookup) { LookupMaster = BagTypes },
        }),

        // -------- Tax & units (UOMs and taxes are seeded with company defaults) --------
        new(Uoms, "Units of measure", "Tax & units", Uoms, MasterScope.Company, new[]
        {
            Code(), Name("Unit name"),
            new MasterField("grams_per_unit", "Weight per unit (kg)", FieldKind.Weight)
            { Min = 0.001m, Help = "Blank for count units such as bags or numbers" },
        })
        { SortColumn = "code" },

        new(Taxes, "GST rates", "Tax & units", Taxes, MasterScope.Company, new[]
        {
            Name("Name", unique: true),
            new MasterField("gst_rate_bp", "GST %", FieldKind.Percent) { Required = true, Min = 0, Max = 100 },
            new MasterField("cess_rate_bp", "Cess %", FieldKind.Percent) { Min = 0, Max = 100 },
            new MasterField("effective_from", "Effective from", FieldKind.Date),
        })
        { Help = "Confirm applicable GST rates with your CA", SortColumn = "gst_rate_bp" },

        // -------- Mill --------
        new(Godowns, "Godowns", "Mill", Godowns, MasterScope.Branch, new[]
        {
            Code(), Name("Godown name"),
            new MasterField("location", "Location", FieldKind.Text),
            new MasterField("capacity_g", "Capacity (kg)", FieldKind.Weight) { Min = 0 },
        }),

        new(Machines, "Machines", "Mill", Machines, MasterScope.Branch, new[]
        {
            Code(), Name("Machine name"),
            new MasterField("machine_type", "Type", FieldKind.Choice)
            {
                Required = true,
                Options = new ChoiceOption[]
                {
                    new("GIN", "Gin (double roller / saw)"), new("PRESS", "Bale press"), new("PRE_CLEANER", "Pre-cleaner"),
                    new("LINT_CLEANER", "Lint cleaner"), new("DELINTER", "Delinter"), new("OTHER", "Other"),
                },
            },
        }),

        new(Shifts, "Shifts", "Mill", Shifts, MasterScope.Branch, new[]
        {
            Name("Shift name", unique: true),
            new MasterField("start_time", "Start (HH:mm)", FieldKind.Time) { Required = true },
            new MasterField("end_time", "End (HH:mm)", FieldKind.Time) { Required = true },
        })
        { SortColumn = "start_time" },

        new(Seasons, "Cotton seasons", "Mill", Seasons, MasterScope.Company, new[]
        {
            Name("Season", unique: true) with { Help = "e.g. 2026-27" },
            new MasterField("from_date", "From", FieldKind.Date) { Required = true },
            new MasterField("to_date", "To", FieldKind.Date) { Required = true },
        })
        { SortColumn = "from_date" },
    ];

    /// <summary>
    /// This is a linear search over All. An unknown key throws KeyNotFoundException rather than
    /// returning null, so callers need no null check.
    /// </summary>
    public static MasterDefinition Get(string key) =>
        All.FirstOrDefault(d => d.Key == key) ?? throw new KeyNotFoundException($"Unknown master '{key}'.");

    // -------- Field factories --------

    private static MasterField Code(bool unique = true, bool required = true) =>
        new("code", "Code", FieldKind.Code) { Required = required, Unique = unique, MaxLength = 20 };

    /// <summary>
    /// Every name built here is required and capped at 120 characters; only the label and
    /// uniqueness vary, and uniqueness is off by default.
    /// </summary>
    private static MasterField Name(string label = "Name", bool unique = false) =>
        new("name", label, FieldKind.Text) { Required = true, MaxLength = 120, Unique = unique };

    /// <summary>
    /// Returns null when the value is acceptable and an error message otherwise; Parties plugs it
    /// into aadhaar_last4 as a Validate hook.
    /// </summary>
    private static string? LastFourDigits(object? v)
    {
        // A non-string or empty value passes, which keeps the field optional. Exactly four digits
        // also passes: "1234" is accepted, while "12a4" or "12345" returns the message.
        // char.IsDigit also accepts other Unicode decimal digits.
        if (v is not string s || s.Length == 0 || (s.Length == 4 && s.All(char.IsDigit))) { return null; }
        return "Enter only the last 4 digits of the Aadhaar number.";
    }
}
