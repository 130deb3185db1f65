using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Oblalix.Shared.Hosting.MultiTenancy.Tests;

/// <summary>A few lines of gateway on Kestrel, counting its calls; its own path keeps the store's cache apart.</summary>
public sealed class Gateway : IAsyncDisposable
{
    /// <summary>
    /// Fixed ids, so tests can compare bodies and cookies with known values; the gateway answers
    /// only for these two tenants.
    /// </summary>
    public static readonly Guid AcmeId = Guid.Parse("11111111-2222-3333-4444-555555555555");
    public static readonly Guid ShopId = Guid.Parse("66666666-7777-8888-9999-000000000000");
    private static readonly (Guid Id, string Name)[] Tenants = [(AcmeId, "acme"), (ShopId, "shop.tenants.example")];

    private readonly WebApplication _app;
    /// <summary>
    /// Counts every request served, whatever the answer; tests read or reset it to tell whether a
    /// lookup reached the gateway.
    /// </summary>
    public int Calls;
    /// <summary>
    /// Any value other than 200 becomes the answer to every request, with no body, so a test can
    /// make all lookups fail.
    /// </summary>
    public int Status = 200;
    public string BaseUrl = "";

    private Gateway(WebApplication app) => _app = app;

    public static async Task<Gateway> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port; the real address is read from Urls once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var gateway = new Gateway(builder.Build());
        gateway._app.Run(async context =>
        {
            Interlocked.Increment(ref gateway.Calls);
            var path = context.Request.Path.Value!;
            // Only the end of the path is matched, so any prefix before /tenant works; by-name
            // compares the name query case-insensitively, e.g. .../tenant/by-name?name=ACME finds
            // acme. No match yields the default tuple, whose null Name becomes 404 below.
            var tenant = Tenants.FirstOrDefault(t => path.EndsWith("/tenant/by-name")
                ? string.Equals(t.Name, context.Request.Query["name"], StringComparison.OrdinalIgnoreCase)
                : path.EndsWith("/tenant/" + t.Id));
            context.Response.StatusCode = gateway.Status != 200 ? gateway.Status : tenant.Name is null ? 404 : 200;
            if (context.Response.StatusCode == 200)
            {
                await context.Response.WriteAsJsonAsync(new { id = tenant.Id, name = tenant.Name });
            }
        });
        await gateway._app.StartAsync();
        gateway.BaseUrl = $"{gateway._app.Urls.First()}/{Guid.NewGuid():N}";
        return gateway;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

/// <summary>The library as a host joins it, on the test server, with the gateway above.</summary>
public sealed class Host : IAsyncDisposable
{
    public const string UserTenantHeader = "X-Test-User-Tenant";
    public Gateway Gateway = null!;
    public HttpClient Client = null!;
    private WebApplication _app = null!;

    public static async Task<Host> StartAsync()
    {
        var host = new Host { Gateway = await Gateway.StartAsync() };
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RemoteServices:Default:BaseUrl"] = host.Gateway.BaseUrl,
            ["MultiTenancy:ReservedHosts"] = "admin, gateway.tenants.example",
            ["Abp:Telemetry:IsEnabled"] = "false",
        });
        var abpApplication = await builder.Services.AddApplicationAsync<TestHostModule>();
        host._app = builder.Build();
        await abpApplication.InitializeAsync(host._app.Services);
        // Stands in for sign-in: a request carrying the header comes from a user with that tenant claim.
        host._app.Use((context, next) =>
        {
            if (context.Request.Headers.TryGetValue(UserTenantHeader, out var tenantId))
            {
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(AbpClaimTypes.TenantId, tenantId!)], "Test"));
            }
            return next(context);
        });
        host._app.UseOblalixMultiTenancy();
        // Catch-all endpoint that echoes the resolved tenant; with no tenant both parts are empty
        // and the body is just "|".
        host._app.Map("/{**path}", (ICurrentTenant tenant) => $"{tenant.Id}|{tenant.Name}");
        await host._app.StartAsync();
        host.Client = host._app.GetTestClient();
        return host;
    }

    public async Task<HttpResponseMessage> SendAsync(string url, Action<HttpRequestMessage>? setUp = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        setUp?.Invoke(request);
        return await Client.SendAsync(request);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        await Gateway.DisposeAsync();
    }
}

/// <summary>
/// An empty module that exists for its dependency, so AddApplicationAsync loads that module and
/// whatever it depends on.
/// </summary>
[DependsOn(typeof(TelvofenSharedHostingMultiTenancyModule))]
public class TestHostModule : AbpModule;
