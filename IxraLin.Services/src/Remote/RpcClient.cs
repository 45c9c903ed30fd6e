using System.Reflection;
using System.Text.Json;
using Castle.DynamicProxy;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.Services.Remote;

/// <summary>Posts to http://{ServerAddress}:{ServerPort}/rpc of the config, read at each call so a changed address is used.</summary>
public sealed class HttpRpcTransport(AppConfig config) : IRpcTransport
{
    private readonly HttpClient http = new();

    public async Task<byte[]> SendAsync(byte[] sealedRequest)
    {
        using var response = await http.PostAsync($"http://{config.ServerAddress}:{config.ServerPort}/rpc", new ByteArrayContent(sealedRequest))
            .ConfigureAwait(false);
        // A 403 means the server could not unseal the request: this PC's pairing code is wrong.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }
}

/// <summary>The client end of /rpc: seals calls, keeps the token from login and rethrows the server's business errors.</summary>
public sealed class RpcClient(IRpcTransport transport, RpcCrypto crypto, UserSession session)
{
    private string? token;

    public async Task<JsonElement?> CallAsync(Type service, MethodInfo method, object?[] args)
    {
        var parameters = method.GetParameters();
        // A CancellationToken cannot cross the wire; the server passes none.
        var request = new RpcRequest(service.FullName!, method.Name, args.Select((a, i) => parameters[i].ParameterType == typeof(CancellationToken)
            ? JsonSerializer.SerializeToElement<object?>(null) : JsonSerializer.SerializeToElement(a, parameters[i].ParameterType, RpcJson.Options)).ToArray(), token);
        var reply = await SendAsync(request).ConfigureAwait(false);
        if (reply.Error is { } e)
            throw e.Type == nameof(BusinessRuleException) ? new BusinessRuleException(e.Message) : new InvalidOperationException($"The server failed: {e.Type}: {e.Message}");
        if (reply.Token is not null)
        {
            token = reply.Token;
            session.Current = reply.Result!.Value.Deserialize<LoginResult>(RpcJson.Options)!.Session;
        }
        return reply.Result;
    }

    public async Task<RpcReply> SendAsync(RpcRequest request)
    {
        var sealedReply = await transport.SendAsync(crypto.Seal(JsonSerializer.SerializeToUtf8Bytes(request, RpcJson.Options))).ConfigureAwait(false);
        var plain = crypto.Unseal(sealedReply) ?? throw new InvalidDataException("The server's reply does not unseal.");
        return JsonSerializer.Deserialize<RpcReply>(plain, RpcJson.Options)!;
    }
}

/// <summary>Stands in for a service's virtual methods: each call goes to the server, and its result comes back as the declared type.</summary>
public sealed class RpcInterceptor(Type service, RpcClient client) : IInterceptor
{
    private static readonly MethodInfo TypedMethod = typeof(RpcInterceptor).GetMethod(nameof(Typed), BindingFlags.NonPublic | BindingFlags.Static)!;

    public void Intercept(IInvocation invocation)
    {
        var m = invocation.Method;
        var call = client.CallAsync(service, m, invocation.Arguments);
        if (m.ReturnType == typeof(Task)) invocation.ReturnValue = call;
        else if (m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
            invocation.ReturnValue = TypedMethod.MakeGenericMethod(m.ReturnType.GetGenericArguments()[0]).Invoke(null, [call]);
        // A synchronous method (LicenseService.Check) waits; the awaits below it do not return to the caller's thread, so
        // this cannot deadlock the UI thread.
        else if (call.GetAwaiter().GetResult() is { } result && m.ReturnType != typeof(void))
            invocation.ReturnValue = result.Deserialize(m.ReturnType, RpcJson.Options);
    }

    private static async Task<T> Typed<T>(Task<JsonElement?> call) => (await call.ConfigureAwait(false)) is { } r ? r.Deserialize<T>(RpcJson.Options)! : default!;
}

public static class ClientRegistration
{
    /// <summary>Client mode: each RemoteServices type is a proxy that runs its virtual methods on the server.</summary>
    public static IServiceCollection AddIxraLinClient(this IServiceCollection s, AppPaths paths, AppConfig config, string pairingCode)
    {
        s.AddSingleton(paths);
        s.AddSingleton(config);
        s.AddSingleton<UserSession>();
        s.AddSingleton<IRpcTransport>(new HttpRpcTransport(config));
        s.AddSingleton(sp => new RpcClient(sp.GetRequiredService<IRpcTransport>(), new RpcCrypto(pairingCode), sp.GetRequiredService<UserSession>()));
        var generator = new ProxyGenerator();
        foreach (var t in ServiceRegistration.RemoteServices)
        {
            // The real constructor gets nulls and zeros: nothing local runs, so the services' dependencies are not needed here.
            var ctor = t.GetConstructors()[0];
            var ctorArgs = ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            s.AddSingleton(t, sp => generator.CreateClassProxy(t, ctorArgs, new RpcInterceptor(t, sp.GetRequiredService<RpcClient>())));
        }
        return s;
    }
}
