using System.Security.Cryptography;
using System.Text;

namespace IxraLin.Services.Security;

/// <summary>Protects a secret at rest for this PC with Windows DPAPI (machine scope).</summary>
public static class SecretProtector
{
    public static string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine));

    /// <summary>Null when unset, or when it cannot be read on this PC (another PC's value, or no DPAPI here).</summary>
    public static string? TryUnprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
