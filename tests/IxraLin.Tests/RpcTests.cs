using System.Net;
using System.Text.Json;
using IxraLin.Domain;
using IxraLin.Services.Core;
using IxraLin.Services.Ginning;
using IxraLin.Services.Infrastructure;
using IxraLin.Services.Remote;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace IxraLin.Tests;

/// <summary>A mill's services behind /rpc on a free loopback port, and client PCs built with AddIxraLinClient.</summary>
public sealed class RpcTests : IAsyncLifetime
{
    private Mill mill = null!;
    private WebApplication server = null!;
    private string pairingCode = "";
    private int port;

    public async Task InitializeAsync()
    {
        mill = await Mill.StartAsync();
        // The endpoint below loads the key from the same root, so this pairing code matches it.
        pairingCode = ServerKey.LoadOrCreate(new AppPaths(mill.Root)).PairingCode;
        server = WebApplication.CreateSlimBuilder().Build();
        // Port 0 lets the OS choose a free port, which is read back after StartAsync.
        server.Urls.Add("http://127.0.0.1:0");
        // The endpoint as Program.cs builds it, over the mill's services.
        var endpoint = new RpcEndpoint(new RpcCrypto(ServerKey.LoadOrCreate(new AppPaths(mill.Root))), new RpcDispatcher(mill.Services, new SessionStore()));
        server.MapPost("/rpc", async (HttpRequest request) =>
        {
            using var ms = new MemoryStream();
            await request.Body.CopyToAsync(ms);
            var response = await endpoint.HandleAsync(ms.ToArray());
            // A null reply from the endpoint means the body did not unseal, and the HTTP answer is
            // 403.
            return response is null ? Results.StatusCode(StatusCodes.Status403Forbidden) : Results.Bytes(response, "application/octet-stream");
        });
        await server.StartAsync();
        port = new Uri(server.Urls.First()).Port;
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        mill.Dispose();
    }

    /// <summary>
    /// The client keeps its own files under the mill root's "client" folder.
    /// </summary>
    private ServiceProvider Client(string? code = null) => new ServiceCollection()
        .AddIxraLinClient(new AppPaths(Path.Combine(mill.Root, "client")),
            new AppConfig { DeploymentMode = DeploymentMode.Client, ServerAddress = "127.0.0.1", ServerPort = port }, code ?? pairingCode)
        .BuildServiceProvider();

    private static async Task<ServiceProvider> LoggedIn(ServiceProvider client)
    {
        // Logs in with the mill's administrator, which every test here relies on.
        Assert.Equal(LoginOutcome.Success, (await client.GetRequiredService<AuthService>().LoginAsync("admin", "secret123")).Outcome);
        return client;
    }

    [Fact]
    public async Task A_client_logs_in_over_rpc_and_reads_the_ginning_settings()
    {
        using var client = await LoggedIn(Client());
        var session = client.GetRequiredService<UserSession>().Require();
        Assert.Equal("Administrator", session.FullName);
        Assert.Equal(new GinningSettings(), await client.GetRequiredService<GinningSettingsService>().GetAsync(session));
        // Every remote service can be made as a proxy, without its local dependencies.
        Assert.All(ServiceRegistration.RemoteServices, t => Assert.NotNull(client.GetRequiredService(t)));
    }

    [Fact]
    public async Task A_broken_business_rule_comes_back_as_a_BusinessRuleException_with_the_servers_message()
    {
        using var client = await LoggedIn(Client());
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => client.GetRequiredService<GinningSettingsService>()
            .SaveAsync(client.GetRequiredService<UserSession>().Require(), new GinningSettings(MoistureMode: "BOTH")));
        // "BOTH" is not an accepted moisture mode.
        Assert.Equal("Choose how moisture is deducted.", ex.Message);
    }

    [Fact]
    public async Task A_call_with_no_token_or_a_token_never_issued_is_refused()
    {
        using var client = Client();
        // Without a login the call is refused, even when a valid session object is passed.
        var ex = await Assert.ThrowsAsync<BusinessRuleException>(() => client.GetRequiredService<GinningSettingsService>().GetAsync(mill.Session));
        Assert.Equal("Please log in first.", ex.Message);
        // A token the server never issued comes back as an RpcError inside the reply, not as an
        // HTTP failure.
        var reply = await client.GetRequiredService<RpcClient>().SendAsync(new RpcRequest(typeof(GinningSettingsService).FullName!, "GetAsync",
            [JsonSerializer.SerializeToElement(mill.Session)], "NEVER-ISSUED"));
        Assert.Equal(new RpcError(nameof(BusinessRuleException), "Please log in first."), reply.Error);
    }

    [Fact]
    public async Task A_body_that_does_not_unseal_gets_403()
    {
        // A pairing code other than the server's seals bodies the server cannot open.
        using var wrongCode = Client("0000-0000-0000-0000-0000-0000-0000-0000");
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => wrongCode.GetRequiredService<AuthService>().LoginAsync("admin", "secret123"));
        Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
        var body = new RpcCrypto(pairingCode).Seal(JsonSerializer.SerializeToUtf8Bytes(new RpcRequest(typeof(AuthService).FullName!, "LoginAsync",
            [JsonSerializer.SerializeToElement("admin"), JsonSerializer.SerializeToElement("secret123")], null)));
        // Flipping one bit of a body sealed with the right code is enough to get 403.
        body[^1] ^= 1;
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync($"http://127.0.0.1:{port}/rpc", new ByteArrayContent(body))).StatusCode);
    }

    [Fact]
    public async Task The_session_a_client_sends_is_replaced_by_the_servers_session_for_its_token()
    {
        using var client = await LoggedIn(Client());
        // A forged session with another company and no permissions: the server uses the administrator's own.
        var forged = new SessionInfo(999, 999, 999, "Forger", []);
        // The forged company and empty permission list are ignored. The save succeeds under the
        // token's session.
        await client.GetRequiredService<GinningSettingsService>().SaveAsync(forged, new GinningSettings(BalePrefix: "XY"));
        Assert.Equal("XY", (await mill.Get<GinningSettingsService>().GetAsync(mill.Session)).BalePrefix);
    }
}
