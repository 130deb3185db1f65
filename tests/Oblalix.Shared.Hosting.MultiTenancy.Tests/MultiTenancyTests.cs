/*
 * Checks tenant resolution end to end through Host and Gateway, and then tests ApiTenantStore and
 * ReservedHosts on their own. Each resolution test starts a fresh host and gateway and sends a
 * request carrying a hint: a query, a header, a form field, the tenant_info cookie, a host name or
 * a user claim. It then reads the tenant back from the body, which is "id|name" or "|" for none,
 * and from the tenant_info Set-Cookie header. Store tests count gateway calls to tell cached
 * answers from fresh ones.
 */
using Microsoft.Extensions.Configuration;

namespace Oblalix.Shared.Hosting.MultiTenancy.Tests;

public class TenantResolutionTests
{
    /// <summary>
    /// The body the host returns when acme is the current tenant; it also serves as a raw
    /// tenant_info cookie value.
    /// </summary>
    private static readonly string Acme = $"{Gateway.AcmeId}|acme";

    /// <summary>
    /// Returns the first tenant_info Set-Cookie value, or null when the response sets none, which
    /// tests read as the cookie being left alone.
    /// </summary>
    private static string? TenantCookie(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.FirstOrDefault(v => v.StartsWith("tenant_info="))
            : null;

    private static Action<HttpRequestMessage> Header(string name, string value) => r => r.Headers.Add(name, value);

    [Fact]
    public async Task Explicit_hint_resolves_the_tenant_and_issues_the_cookie()
    {
        await using var host = await Host.StartAsync();

        var byQuery = await host.SendAsync("/home?_tenant=acme");
        Assert.Equal(Acme, await byQuery.Content.ReadAsStringAsync());
        // The cookie carries "id|name" URL-encoded, so the bar shows as %7C.
        Assert.StartsWith($"tenant_info={Gateway.AcmeId}%7Cacme;", TenantCookie(byQuery));

        var byHeader = await host.SendAsync("/home", Header("__tenant", "acme"));
        Assert.Equal(Acme, await byHeader.Content.ReadAsStringAsync());

        var byForm = await host.Client.PostAsync("/login", new FormUrlEncodedContent([new("_tenant", "acme")]));
        Assert.Equal(Acme, await byForm.Content.ReadAsStringAsync());

        // The unknown hint wins over the acme cookie: the request runs with no tenant, and the
        // cookie is cleared with an empty value.
        var unknown = await host.SendAsync("/home?_tenant=nobody", Header("Cookie", $"tenant_info={Acme}"));
        Assert.Equal("|", await unknown.Content.ReadAsStringAsync());
        Assert.StartsWith("tenant_info=;", TenantCookie(unknown));
    }

    [Fact]
    public async Task ReturnUrl_callback_redirects_with_the_hint_added()
    {
        await using var host = await Host.StartAsync();

        // The _tenant hint sits encoded inside the ReturnUrl's callback query; the expected
        // redirect is the same URL with &_tenant=acme added at the top level.
        var response = await host.SendAsync("/Account/Login?ReturnUrl=%2Fconnect%2Fauthorize%2Fcallback%3Fclient_id%3Dweb%26_tenant%3Dacme");

        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Account/Login?ReturnUrl=%2Fconnect%2Fauthorize%2Fcallback%3Fclient_id%3Dweb%26_tenant%3Dacme&_tenant=acme",
            response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Cookie_resolves_its_tenant_without_the_gateway()
    {
        await using var host = await Host.StartAsync();
        // Every gateway lookup now fails, so any tenant seen must come from the cookie alone.
        host.Gateway.Status = 500;
        var cookie = Header("Cookie", $"tenant_info={Gateway.AcmeId}|from-cookie");

        Assert.Equal($"{Gateway.AcmeId}|from-cookie", await (await host.SendAsync("/home", cookie)).Content.ReadAsStringAsync());
        // A hint naming the cookie's tenant takes the cookie's id.
        var hinted = await host.SendAsync("/home?_tenant=FROM-COOKIE", cookie);
        Assert.Equal($"{Gateway.AcmeId}|from-cookie", await hinted.Content.ReadAsStringAsync());
        Assert.Null(TenantCookie(hinted));
    }

    [Fact]
    public async Task Host_name_resolves_a_tenant_subdomain_but_not_reserved_or_apex_hosts()
    {
        await using var host = await Host.StartAsync();

        var shop = await host.SendAsync("http://shop.tenants.example/home");
        Assert.Equal($"{Gateway.ShopId}|shop.tenants.example", await shop.Content.ReadAsStringAsync());
        // The tenant name here is the whole host name, and resolving it by host also issues the
        // cookie.
        Assert.NotNull(TenantCookie(shop));

        host.Gateway.Calls = 0;
        // auth is always reserved, admin matches as a first label, gateway.tenants.example matches
        // as a whole host, and tenants.example is the apex; none may reach the gateway.
        foreach (var name in new[] { "auth.tenants.example", "admin.tenants.example", "gateway.tenants.example", "tenants.example" })
        {
            Assert.Equal("|", await (await host.SendAsync($"http://{name}/home")).Content.ReadAsStringAsync());
        }
        Assert.Equal(0, host.Gateway.Calls);
    }

    [Fact]
    public async Task User_tenant_claim_resolves_the_tenant_with_its_name_from_the_gateway()
    {
        await using var host = await Host.StartAsync();

        // The claim carries only the id, so the name in the body can only come from the gateway's
        // lookup by id.
        var response = await host.SendAsync("/home", Header(Host.UserTenantHeader, Gateway.AcmeId.ToString()));

        Assert.Equal(Acme, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Skipped_paths_pass_the_middleware_and_resolve_through_the_contributor()
    {
        await using var host = await Host.StartAsync();

        // Under /api the middleware is skipped: the contributor still resolves the tenant, but no
        // cookie is issued.
        var api = await host.SendAsync("/api/values?_tenant=acme");
        Assert.Equal(Acme, await api.Content.ReadAsStringAsync());
        Assert.Null(TenantCookie(api));
        var byHost = await host.SendAsync("http://shop.tenants.example/api/values");
        Assert.Equal($"{Gateway.ShopId}|shop.tenants.example", await byHost.Content.ReadAsStringAsync());
        var byCookie = await host.SendAsync("/api/values", Header("Cookie", $"tenant_info={Acme}"));
        Assert.Equal(Acme, await byCookie.Content.ReadAsStringAsync());

        // Unlike the login page, a static file with a ReturnUrl hint is served as-is with 200 and
        // not redirected.
        var file = await host.SendAsync("/site.css?ReturnUrl=%2Fcallback%3F_tenant%3Dacme");
        Assert.Equal(System.Net.HttpStatusCode.OK, file.StatusCode);
    }
}

public class ApiTenantStoreTests
{
    /// <summary>
    /// cacheSeconds sets the cache time both for found tenants and for misses.
    /// </summary>
    private static ApiTenantStore Store(string baseUrl, string cacheSeconds = "600") =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["RemoteServices:Default:BaseUrl"] = baseUrl,
            ["MultiTenancy:TenantStoreCacheSeconds"] = cacheSeconds,
            ["MultiTenancy:TenantStoreNegativeCacheSeconds"] = cacheSeconds,
        }).Build());

    [Fact]
    public async Task Finds_by_name_and_id_and_answers_again_from_the_cache()
    {
        await using var gateway = await Gateway.StartAsync();
        var store = Store(gateway.BaseUrl);

        Assert.Equal(Gateway.AcmeId, (await store.FindAsync("acme"))!.Id);
        Assert.Equal("acme", (await store.FindAsync(Gateway.AcmeId))!.Name);
        Assert.Null(await store.FindAsync(" "));
        Assert.Null(await store.FindAsync(Guid.Empty));
        // The name lookup and the id lookup together cost one call, so the id lookup was answered
        // from what the name lookup cached; a blank name and Guid.Empty give null without calling
        // the gateway.
        Assert.Equal(1, gateway.Calls);
    }

    [Fact]
    public async Task Caches_a_miss_but_not_a_failure_nor_with_a_zero_cache_time()
    {
        await using var gateway = await Gateway.StartAsync();
        var store = Store(gateway.BaseUrl);

        Assert.Null(await store.FindAsync("nobody"));
        Assert.Null(await store.FindAsync("nobody"));
        Assert.Equal(1, gateway.Calls);

        gateway.Status = 500;
        Assert.Null(await store.FindAsync("failing"));
        Assert.Null(await store.FindAsync("failing"));
        // Failures are not cached: the two 500 answers add two calls, 1 + 2 = 3.
        Assert.Equal(3, gateway.Calls);

        gateway.Status = 200;
        var uncached = Store(gateway.BaseUrl + "/uncached", "0");
        await uncached.FindAsync("acme");
        await uncached.FindAsync("acme");
        // With a cache time of 0 both lookups reach the gateway, 3 + 2 = 5.
        Assert.Equal(5, gateway.Calls);

        await gateway.DisposeAsync();
        // With the gateway gone, the lookup gives null rather than throwing.
        Assert.Null(await store.FindAsync("unreachable"));
    }
}

public class ReservedHostsTests
{
    private static IConfiguration Settings(params (string Key, string Value)[] entries) =>
        new ConfigurationBuilder().AddInMemoryCollection(entries.Select(e => KeyValuePair.Create(e.Key, (string?)e.Value))).Build();

    [Fact]
    public void Loads_a_comma_list_or_an_array_always_with_auth()
    {
        // Entries are trimmed and lose leading and trailing dots, and auth is always put first.
        Assert.Equal(["auth", "admin", "gateway.example"],
            ReservedHosts.Load(Settings((ReservedHosts.ConfigurationKey, " admin , .gateway.example. "))));
        // The array form is read too; AUTH matches the built-in auth regardless of case, so it is
        // listed only once.
        Assert.Equal(["auth", "admin"],
            ReservedHosts.Load(Settings((ReservedHosts.ConfigurationKey + ":0", "admin"), (ReservedHosts.ConfigurationKey + ":1", "AUTH"))));
    }

    [Fact]
    public void Matches_a_dotted_entry_to_the_whole_host_and_a_label_to_the_first_label()
    {
        IReadOnlyCollection<string> reserved = ["auth", "gateway.example"];

        // A dotless entry matches only the first label, in any case; a dotted entry must equal the
        // whole host, and a trailing dot on the host is ignored, so shop.auth.example and
        // shop.gateway.example both pass.
        Assert.True(ReservedHosts.IsReserved("AUTH.tenants.example", reserved));
        Assert.True(ReservedHosts.IsReserved("gateway.example.", reserved));
        Assert.False(ReservedHosts.IsReserved("shop.auth.example", reserved));
        Assert.False(ReservedHosts.IsReserved("shop.gateway.example", reserved));
    }
}
