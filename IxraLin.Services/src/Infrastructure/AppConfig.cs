using System.Text.Json;
using System.Text.Json.Serialization;
using IxraLin.Domain;
using IxraLin.Services.Security;

namespace IxraLin.Services.Infrastructure;

/// <summary>Per-machine bootstrap configuration at %ProgramData%\\ObraVan\\IxraLin\\config.json. Tells this instance
/// where the database lives, or which server to use in Client mode. Licence state lives separately in license.lic.
/// A missing config means setup has not been completed on this PC.</summary>
public sealed class AppConfig
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DeploymentMode DeploymentMode { get; set; }
    public string DataRoot { get; set; } = "";
    public int ServerPort { get; set; } = 47610;
    /// <summary>
    /// Each new instance gets a fresh id. A loaded config keeps its saved id, so the id only stays
    /// stable once Save has run.
    /// </summary>
    public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Set in Client mode; the address of the server this PC connects to.</summary>
    public string? ServerAddress { get; set; }
    /// <summary>The remote-service pairing code, protected for storage at rest. Read/write use <see cref="PairingCode"/>.</summary>
    public string? PairingCodeProtected { get; set; }

    /// <summary>The plaintext remote-service pairing code; null if unset or undecipherable on this PC.
    /// Assigning wraps it for storage.</summary>
    [JsonIgnore]
    public string? PairingCode { get => SecretProtector.TryUnprotect(PairingCodeProtected); set => PairingCodeProtected = value is null ? null : SecretProtector.Protect(value); }

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Loads the config; null if absent, or if the field its mode needs (the server address in Client mode,
    /// the data root otherwise) is empty.</summary>
    public static AppConfig? TryLoad(AppPaths paths)
    {
        // A missing file means setup is incomplete. Malformed JSON throws instead of returning
        // null.
        if (!File.Exists(paths.ConfigFile)) return null;
        var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(paths.ConfigFile), Options);
        if (config is null) return null;
        // Client mode needs only the server address, so its data root may be empty.
        return config.DeploymentMode == DeploymentMode.Client
            ? (string.IsNullOrWhiteSpace(config.ServerAddress) ? null : config)
            : (string.IsNullOrWhiteSpace(config.DataRoot) ? null : config);
    }

    public void Save(AppPaths paths)
    {
        // On first setup the machine folder may not exist yet.
        Directory.CreateDirectory(paths.ProgramDataRoot);
        // Writing to a side file and then replacing means a crash mid-write leaves the previous
        // config whole, not truncated.
        var tmp = paths.ConfigFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        File.Move(tmp, paths.ConfigFile, overwrite: true);
    }
}

/// <summary>Machine-level paths. Everything anchors at one configurable root — there is no hardcoded drive letter.</summary>
public sealed class AppPaths
{
    public const string DefaultDataRootName = "IxraLin_Data";

    public AppPaths(string? programDataRoot = null)
    {
        ProgramDataRoot = programDataRoot
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObraVan", "IxraLin");
    }

    public string ProgramDataRoot { get; }
    /// <summary>This PC's bootstrap config (data-root pointer + deployment mode). Never on the data root.</summary>
    public string ConfigFile => Path.Combine(ProgramDataRoot, "config.json");
    /// <summary>This PC's licence file. It is per machine, not on the shared data root.</summary>
    public string LicenseFile => Path.Combine(ProgramDataRoot, "license.lic");
    public string BootstrapLogFolder => Path.Combine(ProgramDataRoot, "Logs");

    public static string DatabaseFile(string dataRoot) => Path.Combine(dataRoot, "IxraLin.db");
    public static string LogsFolder(string dataRoot) => Path.Combine(dataRoot, "Logs");
    public static string BackupsFolder(string dataRoot) => Path.Combine(dataRoot, "Backups");
    public static string ImagesFolder(string dataRoot) => Path.Combine(dataRoot, "Images");
    public static string ReportsFolder(string dataRoot) => Path.Combine(dataRoot, "Reports");

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so this can run on every start.
    /// </summary>
    public static void EnsureDataFolders(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        Directory.CreateDirectory(LogsFolder(dataRoot));
        Directory.CreateDirectory(BackupsFolder(dataRoot));
        Directory.CreateDirectory(ImagesFolder(dataRoot));
        Directory.CreateDirectory(ReportsFolder(dataRoot));
    }
}

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
    /// <summary>
    /// Today follows the PC's local clock, so near midnight its date can differ from the date of
    /// UtcNow.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}

public static class DbFormat
{
    /// <summary>UTC timestamp in a single fixed string format so SQLite ordering and comparison are well-defined.</summary>
    public static string Utc(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    /// <summary>
    /// This uses the same zero-padded layout as the date part of Utc, so stored dates compare
    /// correctly as text.
    /// </summary>
    public static string Date(DateOnly d) => d.ToString("yyyy-MM-dd");
}
