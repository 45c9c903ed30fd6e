using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Remote;

/// <summary>One call: which remote service and method, its arguments, and the token that login gave (none for login).</summary>
public sealed record RpcRequest(string Service, string Method, JsonElement[] Args, string? Token);

public sealed record RpcError(string Type, string Message);

/// <summary>The method's result or the error it threw. Token is set only by a successful login.</summary>
public sealed record RpcReply(JsonElement? Result, RpcError? Error, string? Token);

public static class RpcJson
{
    // Fields are included so that named value tuples (SalesService.QuoteAsync) survive the trip.
    public static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    /// <summary>Values that came over the wire arrive as JSON elements; a master record's values and a report's cells among them.</summary>
    public static object? Plain(object? v) => v is not JsonElement e ? v : e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(x => x.ToString()).ToArray(),
        _ => null,
    };
}

/// <summary>The server's secret in &lt;ProgramDataRoot&gt;/server.key, made on first start. The file holds the pairing code
/// itself, so the administrator reads it there.</summary>
public sealed class ServerKey(string pairingCode)
{
    /// <summary>The text an administrator types into each client PC.</summary>
    public string PairingCode { get; } = pairingCode;

    public static ServerKey LoadOrCreate(AppPaths paths)
    {
        var file = Path.Combine(paths.ProgramDataRoot, "server.key");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(paths.ProgramDataRoot);
            // 128 random bits, written as eight groups of four hex digits so it can be typed.
            File.WriteAllText(file, string.Join('-', Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).Chunk(4).Select(c => new string(c))));
            // Anyone who can read the code can talk to the server, so only the server's account may read it.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        var code = File.ReadAllText(file).Trim();
        // An emptied or edited file would give a weak or unknown key, so the server does not start on it.
        if (RpcCrypto.Normalise(code) is not { Length: 32 } n || !n.All(char.IsAsciiHexDigit))
            throw new InvalidDataException($"{file} is damaged. Delete it to make a new pairing code, then pair every client again.");
        return new ServerKey(code);
    }
}

/// <summary>AES-GCM under one key derived from the pairing code, the same on server and client. A message is
/// nonce (12) + ciphertext + tag (16).</summary>
public sealed class RpcCrypto(string pairingCode)
{
    private const int NonceSize = 12, TagSize = 16;
    // The code already carries 128 random bits, so a fast HKDF is enough; no password stretching is needed.
    private readonly byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.ASCII.GetBytes(Normalise(pairingCode)), 32,
        info: "IxraLin RPC"u8.ToArray());

    public RpcCrypto(ServerKey serverKey) : this(serverKey.PairingCode) { }

    /// <summary>Case, spaces and dashes do not matter when the code is typed.</summary>
    public static string Normalise(string code) => new(code.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public byte[] Seal(byte[] plain)
    {
        var sealedBytes = new byte[NonceSize + plain.Length + TagSize];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        // A new AesGcm per message, because one instance is not safe to share between concurrent requests.
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(NonceSize + plain.Length));
        return sealedBytes;
    }

    /// <summary>Null when the message was made under another key, or was changed on the way.</summary>
    public byte[]? Unseal(byte[] sealedBytes)
    {
        if (sealedBytes.Length < NonceSize + TagSize) return null;
        var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        try
        {
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize, plain.Length), sealedBytes.AsSpan(NonceSize + plain.Length), plain);
            return plain;
        }
        catch (AuthenticationTagMismatchException) { return null; }
    }
}
