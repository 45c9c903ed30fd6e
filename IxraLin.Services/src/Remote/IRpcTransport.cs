namespace IxraLin.Services.Remote;

/// <summary>
/// Carries one already-sealed request to the office server and returns the sealed response.
/// </summary>
public interface IRpcTransport
{
    /// <summary>
    /// Sealing and unsealing happen outside the transport, which only moves the bytes.
    /// </summary>
    Task<byte[]> SendAsync(byte[] sealedRequest);
}
