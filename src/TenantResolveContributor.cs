/*
 * Resolves the request's tenant by checking the `_tenant` query value first, then the first
 * '|'-separated segment of the `tenant_info` cookie, then the full host name. The host is used
 * only if it has more than two labels, is not reserved, and is found in the tenant store. A
 * context that is already handled, or already has a tenant, is left alone.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Volo.Abp.MultiTenancy;

namespace Oblalix.Shared.Hosting.MultiTenancy;

// ABP MultiTenancy expects ITenantResolveContributor to resolve the current tenant per request
public class TenantResolveContributor(
    IHttpContextAccessor httpContextAccessor,
    IReadOnlyCollection<string>? reservedHosts = null) : ITenantResolveContributor
{
    private const string TenantCookieName = "tenant_info";

    private const string TenantQueryKey = "_tenant";

    /// <summary>
    /// Uses ReservedHosts.Load(null) when no collection is passed in.
    /// </summary>
    private readonly IReadOnlyCollection<string> _reservedHosts = reservedHosts ?? ReservedHosts.Load(null);

    // Resolution priority: query string → cookie → host (subdomain or custom domain)
    public string Name => "OblalixTenantResolveContributor";

    public async Task ResolveAsync(ITenantResolveContext context)
    {
        // Keeps a tenant that an earlier contributor already set.
        if (context.Handled || !string.IsNullOrWhiteSpace(context.TenantIdOrName))
        {
            return;
        }

        HttpContext? http = httpContextAccessor.HttpContext;

        if (http is null)
        {
            return;
        }

        // 1. Query string: ?_tenant=tenant-a
        string? tenant = http.Request.Query[TenantQueryKey].FirstOrDefault();

        // 2. Cookie: '|'-separated value — only the first (tenant) part
        if (string.IsNullOrWhiteSpace(tenant))
        {
            string? cookieRaw = http.Request.Cookies[TenantCookieName];

            if (!string.IsNullOrWhiteSpace(cookieRaw))
            {
                string[] parts = cookieRaw.Split('|');

                // Split always returns at least one element, so "acme|x" gives "acme". A value
                // such as "|x" gives an empty string, which falls through to the host check.
                tenant = parts.Length > 0 ? parts[0] : null;
            }
        }

        // 3. Host: route by subdomain or custom domain → resolve to registered tenant
        if (string.IsNullOrWhiteSpace(tenant))
        {
            string host = http.Request.Host.Host;

            string[] hostParts = host.Split('.');

            // "shop.example.com" has three labels and is checked; "example.com" has only two and
            // is skipped.
            if (hostParts.Length > 2 && !ReservedHosts.IsReserved(host, _reservedHosts))
            {
                // Treat as subdomain or external domain → look up tenant by name/domain
                // ITenantStore.FindAsync(string normalizedName or domain)
                ITenantStore? store = http.RequestServices
                    .GetService<ITenantStore>();

                // A missing store or no match leaves the tenant empty, so the context stays
                // unhandled.
                if (store is not null &&
                    await store.FindAsync(host).ConfigureAwait(false) is not null)
                {
                    tenant = host; // tenant name = full hostname
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(tenant))
        {
            context.TenantIdOrName = tenant;

            context.Handled = true;
        }
    }
}
