using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Licensing;

/// <summary>The hardware identity a licence is bound to: a hash of the machine's ids.</summary>
public sealed record MachineFingerprint(string Hash);

/// <summary>What a signed licence grants.</summary>
public sealed record LicenseInfo(string Product, string CustomerName, bool IsDemo, DateOnly ExpiresOn, IReadOnlyList<string> Modules, string MachineHash,
    int MaxWeighbridges);

public sealed record LicenseCheck(LicenseStatus Status, LicenseInfo? License, bool AllowsTransactions, string Message);

/// <summary>
/// Reads and verifies this PC's license.lic. Without a licence that verifies, the program is read-only:
/// everything can be looked at, nothing can be posted.
/// </summary>
public class LicenseService(AppPaths paths, IMachineFingerprintProvider fingerprints, IClock clock) : ILicenseGuard
{
    // The public half of the vendor's licence-signing key (ECDSA P-256). The private half is not part of
    // this program, so no licence can be made from it.
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE62lE1NxKr2qMSFKFJj4p99nT6WrE1hQgBO3R/aCB7XbbYsuIhYD1wDd/6Up4RiaGVYAfD1w3s6HtbbQNPXyJfg==";

    public int MaxWeighbridges => Check() is { AllowsTransactions: true, License: { } l } ? l.MaxWeighbridges : 0;

    public void EnsureTransactionsAllowed()
    {
        var check = Check();
        if (!check.AllowsTransactions) throw new BusinessRuleException(check.Message);
    }

    public virtual LicenseCheck Check() =>
        File.Exists(paths.LicenseFile)
            ? Verify(File.ReadAllText(paths.LicenseFile))
            : new LicenseCheck(LicenseStatus.NotActivated, null, false, "IxraLin is not activated on this PC, so it works in read-only mode.");

    /// <summary>Checks a licence file's text and keeps it as this PC's licence only when it is valid.</summary>
    public virtual LicenseCheck Install(string licenseText)
    {
        var check = Verify(licenseText);
        if (check.AllowsTransactions)
        {
            Directory.CreateDirectory(paths.ProgramDataRoot);
            File.WriteAllText(paths.LicenseFile, licenseText);
        }
        return check;
    }

    private LicenseCheck Verify(string text)
    {
        LicenseInfo? info;
        try
        {
            // The file is JSON: the licence as base64 JSON, and an ECDSA signature over those bytes.
            var file = JsonSerializer.Deserialize<SignedLicense>(text);
            var payload = Convert.FromBase64String(file?.Payload ?? "");
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!key.VerifyData(payload, Convert.FromBase64String(file?.Signature ?? ""), HashAlgorithmName.SHA256))
                return Locked(LicenseStatus.Invalid, null, "The licence file is not genuine, so IxraLin works in read-only mode.");
            info = JsonSerializer.Deserialize<LicenseInfo>(Encoding.UTF8.GetString(payload));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            return Locked(LicenseStatus.Invalid, null, "The licence file cannot be read, so IxraLin works in read-only mode.");
        }
        if (info is null || info.Product != "IxraLin")
            return Locked(LicenseStatus.WrongProduct, info, "The licence is for another product, so IxraLin works in read-only mode.");
        if (info.MachineHash != fingerprints.GetFingerprint().Hash)
            return Locked(LicenseStatus.HardwareMismatch, info, "The licence is for another PC, so IxraLin works in read-only mode.");
        if (clock.Today > info.ExpiresOn)
            return Locked(LicenseStatus.Expired, info, $"The licence expired on {info.ExpiresOn:dd-MM-yyyy}, so IxraLin works in read-only mode.");
        return new LicenseCheck(LicenseStatus.Valid, info, true,
            info.IsDemo ? $"Demo licence until {info.ExpiresOn:dd-MM-yyyy}." : $"Licensed to {info.CustomerName}.");
    }

    private static LicenseCheck Locked(LicenseStatus status, LicenseInfo? info, string message) => new(status, info, false, message);

    private sealed record SignedLicense(string Payload, string Signature);
}

/// <summary>Registered for the remote service; nothing calls it yet.</summary>
public sealed class ServiceAccessService(IMachineFingerprintProvider fingerprints, IClock clock);
