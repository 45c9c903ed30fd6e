using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.Services.Remote;

/// <summary>The sessions made by logins over /rpc, by token. They live in memory, so a restart logs every client out.</summary>
public sealed class SessionStore
{
    private readonly ConcurrentDictionary<string, SessionInfo> sessions = new();

    public string Add(SessionInfo session)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        sessions[token] = session;
        return token;
    }

    public SessionInfo? Find(string? token) => token is not null && sessions.TryGetValue(token, out var s) ? s : null;
}

/// <summary>Runs one request on a RemoteServices singleton. Only login runs without a token.</summary>
public sealed class RpcDispatcher(IServiceProvider services, SessionStore sessions)
{
    public async Task<RpcReply> DispatchAsync(RpcRequest request)
    {
        // Only the listed types are reachable, so a client cannot name any other class in the program.
        var type = ServiceRegistration.RemoteServices.FirstOrDefault(t => t.FullName == request.Service)
            ?? throw new InvalidOperationException($"{request.Service} is not a remote service.");
        // The client sends every parameter, optional ones included, so name and count pick one overload.
        var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .SingleOrDefault(m => m.Name == request.Method && m.GetParameters().Length == request.Args.Length)
            ?? throw new InvalidOperationException($"{request.Service}.{request.Method} with {request.Args.Length} arguments is not found.");
        var isLogin = type == typeof(AuthService) && method.Name == nameof(AuthService.LoginAsync);
        var session = sessions.Find(request.Token);
        // The same words as UserSession.Require, so a page shows it like any missing login.
        if (session is null && !isLogin) throw new BusinessRuleException("Please log in first.");

        // The client's SessionInfo is never trusted: permissions and company come from the login on this server.
        var args = method.GetParameters().Select((p, i) =>
            p.ParameterType == typeof(SessionInfo) ? (object?)session
            : p.ParameterType == typeof(CancellationToken) ? CancellationToken.None
            : request.Args[i].Deserialize(p.ParameterType, RpcJson.Options)).ToArray();
        var value = method.Invoke(services.GetRequiredService(type), BindingFlags.DoNotWrapExceptions, null, args, null);

        var resultType = method.ReturnType;
        if (value is Task task)
        {
            await task;
            // A plain Task is a Task<VoidTaskResult> at run time, so the declared type decides whether there is a result.
            resultType = resultType.IsGenericType ? resultType.GetGenericArguments()[0] : typeof(void);
            value = resultType == typeof(void) ? null : task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task);
        }
        var token = isLogin && value is LoginResult { Session: { } made } ? sessions.Add(made) : null;
        return new RpcReply(resultType == typeof(void) ? null : JsonSerializer.SerializeToElement(value, resultType, RpcJson.Options), null, token);
    }
}

/// <summary>The body of POST /rpc: unseal, dispatch, seal the reply.</summary>
public sealed class RpcEndpoint(RpcCrypto crypto, RpcDispatcher dispatcher)
{
    /// <summary>Null (403) when the body does not unseal: the sender does not have the pairing code.</summary>
    public async Task<byte[]?> HandleAsync(byte[] body)
    {
        if (crypto.Unseal(body) is not { } plain) return null;
        RpcReply reply;
        try
        {
            reply = await dispatcher.DispatchAsync(JsonSerializer.Deserialize<RpcRequest>(plain, RpcJson.Options)!);
        }
        // Errors travel inside the sealed reply, because an exception here would reach the client as a bare 500.
        // A subclass of BusinessRuleException is named as its base, so the client shows its message too.
        catch (Exception ex)
        {
            reply = new RpcReply(null, new RpcError(ex is BusinessRuleException ? nameof(BusinessRuleException) : ex.GetType().Name, ex.Message), null);
        }
        return crypto.Seal(JsonSerializer.SerializeToUtf8Bytes(reply, RpcJson.Options));
    }
}
