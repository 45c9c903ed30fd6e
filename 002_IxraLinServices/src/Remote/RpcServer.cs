using IxraLin.Services.Infrastructure;

namespace IxraLin.Services.Remote;

// Filled by the RPC issue.
public sealed class SessionStore;
public sealed class RpcDispatcher;
public sealed class ServerKey
{
    public static ServerKey LoadOrCreate(AppPaths paths) => new();
}
public sealed class RpcCrypto(ServerKey key);
public sealed class RpcEndpoint
{
    public Task<byte[]?> HandleAsync(byte[] body) => Task.FromResult<byte[]?>(null);
}
