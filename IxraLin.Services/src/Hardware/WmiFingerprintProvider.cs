using System.Management;
using System.Security.Cryptography;
using System.Text;
using IxraLin.Services.Licensing;

namespace IxraLin.Hardware;

/// <summary>The machine's board, processor and BIOS ids read through WMI, hashed.</summary>
public sealed class WmiFingerprintProvider : IMachineFingerprintProvider
{
    public MachineFingerprint GetFingerprint()
    {
        // WMI exists only on Windows; elsewhere the machine name stands in, so the licence still
        // answers (it cannot verify here anyway).
        var ids = OperatingSystem.IsWindows()
            ? new[] { Read("Win32_BaseBoard", "SerialNumber"), Read("Win32_Processor", "ProcessorId"), Read("Win32_BIOS", "SerialNumber") }
            : [Environment.MachineName];
        return new MachineFingerprint(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", ids)))));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string Read(string wmiClass, string property)
    {
        using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
        foreach (var o in searcher.Get()) return o[property]?.ToString()?.Trim() ?? "";
        return "";
    }
}
