/*
 * Runs for each request and picks a tenant id and name from a hint, the tenant_info cookie, the
 * request host or the user's tenant claim. It keeps the cookie in step with that choice and runs
 * the rest of the pipeline inside the chosen tenant. Hints and hosts are looked up in the tenant
 * store by name, claims by id. A request that ends with no tenant id passes through with the
 * current tenant unchanged.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Claims;

namespace Oblalix.Shared.Hosting.MultiTenancy;

/// <summary>
/// Resolves the active tenant for each request and wraps the downstream pipeline
/// with ABP's ICurrentTenant.Change(...) scope so that all ABP services
/// (Identity, Audit, FluentValidation, ConnectionStringResolver, ...) bind to the
/// right tenant for the duration of the request.
///
/// Resolution
/// 1) Skips paths that must always run in host context (Blazor assets, well-known,
///    API, OIDC sign-in, static files).
/// 2) Redirects a ReturnUrl callback that carries a _tenant hint so the hint
///    becomes explicit on the request.
/// 3) Honors an explicit _tenant query/form/header hint for portal entry pushes.
/// 4) Reads the tenant_info cookie (id|name).
/// 5) Falls back to the tenant subdomain of the request host.
/// 6) Falls back to the authenticated user's tenant claim.
/// </summary>
public class TenantResolutionMiddleware
{
    private const string TenantCookieName = "tenant_info";
    private const string TenantQueryKey = "_tenant";
    /// <summary>
    /// Accepted as a third hint source, after the _tenant query value and the _tenant header.
    /// </summary>
    private const string AbpTenantHeaderKey = "__tenant";

    private readonly RequestDelegate _next;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;
    /// <summary>
    /// Read once in the constructor and reused for every request.
    /// </summary>
    private readonly IReadOnlyCollection<string> _reservedHosts;

    public TenantResolutionMiddleware(
        RequestDelegate next,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IConfiguration configuration)
    {
        _next = next;
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
        _reservedHosts = ReservedHosts.Load(configuration);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Any path containing a dot is treated as a static file, so such requests skip resolution
        // and run without a tenant scope from this middleware.
        var path = context.Request.Path.Value;
        
        // Skip Blazor and Framework static assets
        if (!string.IsNullOrEmpty(path) && 
            (path.StartsWith("/_blazor", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("/_framework", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("/_content", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("/.well-known", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("/signin-oidc", StringComparison.OrdinalIgnoreCase) ||
             path.Contains('.')))
        {
            await _next(context);
            return;
        }

        // 1) Explicit _tenant hint from the query string or headers, e.g. when
        // the portal redirects here carrying the user's chosen tenant.
        var targetTenantHint = context.Request.Query[TenantQueryKey].FirstOrDefault()
            ?? context.Request.Headers[TenantQueryKey].FirstOrDefault()
            ?? context.Request.Headers[AbpTenantHeaderKey].FirstOrDefault();

        // ReturnUrl is inspected only when no hint exists; if its inner query carries _tenant, the
        // browser is sent back to this same URL with _tenant added, so the next request finds the
        // hint and does not redirect again.
        if (string.IsNullOrWhiteSpace(targetTenantHint))
        {
            var callbackTenant = ExtractTenantFromReturnUrl(context.Request.Query["ReturnUrl"].FirstOrDefault());
            if (!string.IsNullOrWhiteSpace(callbackTenant))
            {
                var target = context.Request.Path + context.Request.QueryString;
                target = Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(target, TenantQueryKey, callbackTenant);
                // Returning right after the redirect skips the rest of the pipeline for this
                // request.
                context.Response.Redirect(target, permanent: false);
                return;
            }
        }

        // Form fields are checked last, and only for form posts that carry no other hint.
        if (string.IsNullOrWhiteSpace(targetTenantHint) && context.Request.HasFormContentType)
        {
            // Read the form cheaply without consuming the body for downstream
            // (HttpRequest.Form buffers but downstream still receives a non-null
            // form since ASP.NET caches it on the request).
            try
            {
                targetTenantHint = context.Request.Form[TenantQueryKey].FirstOrDefault();
            }
            catch
            {
                // Form read can throw if the body is empty / wrong content type — just ignore.
            }
        }

        Guid? targetTenantId = null;
        string? targetTenantName = null;
        var shouldUpdateCookie = false;

        // Tenant priority:
        // _tenant hint > tenant_info cookie > host subdomain > user tenant claim.
        var tenantCookie = TryParseTenantCookie(context.Request.Cookies[TenantCookieName]);

        // A hint always marks the cookie for update; if the name lookup fails, the id stays null
        // and an existing cookie is deleted below.
        if (!string.IsNullOrWhiteSpace(targetTenantHint))
        {
            // Reuse the cookie's id when its name matches the hint; otherwise
            // look the hint up by name.
            if (tenantCookie.HasValue &&
                !string.IsNullOrWhiteSpace(tenantCookie.Value.Name) &&
                string.Equals(tenantCookie.Value.Name, targetTenantHint.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The hint is trimmed and compared without case, so ' Acme ' matches a cookie name
                // 'acme' and no store call is made.
                targetTenantId = tenantCookie.Value.Id;
                targetTenantName = tenantCookie.Value.Name;
            }
            else
            {
                var tenant = await _tenantStore.FindAsync(targetTenantHint);
                if (tenant != null)
                {
                    targetTenantId = tenant.Id;
                    targetTenantName = tenant.Name;
                }
            }

            shouldUpdateCookie = true;
        }
        else
        {
            // A parsed cookie always has a non-empty id, so it ends the search; shouldUpdateCookie
            // stays false and the cookie is not rewritten.
            if (tenantCookie.HasValue)
            {
                targetTenantId = tenantCookie.Value.Id;
                targetTenantName = tenantCookie.Value.Name;
            }

            // No usable cookie: look the tenant up by the request host.
            if (!targetTenantId.HasValue)
            {
                var host = context.Request.Host.Host;
                // Skip the bare apex / gateway host; only accept hosts that look
                // like a tenant subdomain (i.e. have at least 3 dot-separated
                // segments and aren't a reserved host).
                var parts = host.Split('.');
                // Example: 'acme.app.example.com' has four parts and is looked up unless its first
                // label or the whole host is reserved; 'example.com' has two parts and is skipped.
                if (parts.Length > 2 && !ReservedHosts.IsReserved(host, _reservedHosts))
                {
                    // The full host string is the name sent to the store; a failed lookup leaves
                    // the cookie alone because shouldUpdateCookie stays false.
                    var tenant = await _tenantStore.FindAsync(host); // by name
                    if (tenant != null)
                    {
                        targetTenantId = tenant.Id;
                        targetTenantName = tenant.Name;
                        shouldUpdateCookie = true;
                    }
                }
            }

            // Fall back to the user's tenant claim; the store only supplies
            // the tenant name.
            if (!targetTenantId.HasValue)
            {
                var claimTenantValue = await GetUserTenantClaimAsync(context);
                
                if (!string.IsNullOrWhiteSpace(claimTenantValue) && 
                    Guid.TryParse(claimTenantValue, out var claimTenantId))
                {
                    // The claim's id is used even when the store cannot find the tenant; only the
                    // name is then left null.
                    targetTenantId = claimTenantId;
                    var tenant = await _tenantStore.FindAsync(claimTenantId);
                    if (tenant != null)
                    {
                        targetTenantName = tenant.Name;
                    }
                    shouldUpdateCookie = true;
                }
            }
        }

        if (shouldUpdateCookie && targetTenantId.HasValue && targetTenantId.Value != Guid.Empty)
        {
            // Re-issue the cookie only when its value changes.
            var cookieValue = $"{targetTenantId.Value}|{targetTenantName ?? string.Empty}";
            // The value has the form 'id|name', which TryParseTenantCookie reads back; a tenant
            // with no known name gives 'id|'.
            if (context.Request.Cookies[TenantCookieName] != cookieValue)
            {
                // Secure and HttpOnly keep the cookie on HTTPS and out of scripts; it expires
                // seven days after each rewrite.
                context.Response.Cookies.Append(TenantCookieName, cookieValue,
                    new CookieOptions
                    {
                        Path = "/",
                        HttpOnly = true,
                        SameSite = SameSiteMode.Lax,
                        Secure = true,
                        Expires = DateTimeOffset.UtcNow.AddDays(7)
                    });
            }
        }
        else if (shouldUpdateCookie && context.Request.Cookies.ContainsKey(TenantCookieName))
        {
            // Deleting with the same path the cookie is written with removes the cookie set above.
            context.Response.Cookies.Delete(TenantCookieName, new CookieOptions { Path = "/" });
        }

        // Run the rest of the pipeline inside a tenant scope so all ABP services
        // (Identity, Audit, FluentValidation, ConnectionStringResolver, ...) bind
        // to the right tenant for the duration of this request.
        if (targetTenantId.HasValue && targetTenantId.Value != Guid.Empty)
        {
            // Disposing the scope restores the previous tenant once the downstream pipeline
            // finishes, even if it throws.
            using (_currentTenant.Change(targetTenantId.Value, targetTenantName))
            {
                await _next(context);
            }
        }
        else
        {
            await _next(context);
        }
    }

    /// <summary>
    /// Parses the tenant_info cookie, either `id` or `id|name`. Returns
    /// <c>null</c> on missing / unparseable / empty input.
    /// </summary>
    private static (Guid Id, string? Name)? TryParseTenantCookie(string? cookieValue)
    {
        if (string.IsNullOrWhiteSpace(cookieValue))
        {
            return null;
        }
        var parts = cookieValue.Split('|');
        // Only the first two segments count, so 'id|Acme|extra' keeps 'Acme'; a whitespace-only
        // name becomes null.
        if (parts.Length == 0 || !Guid.TryParse(parts[0], out var id) || id == Guid.Empty)
        {
            return null;
        }
        var name = parts.Length > 1 ? parts[1] : null;
        return (id, string.IsNullOrWhiteSpace(name) ? null : name);
    }

    private async Task<string?> GetUserTenantClaimAsync(HttpContext context)
    {
        var principal = context.User;
        // When context.User is not authenticated, the Identity application cookie is authenticated
        // directly, so a signed-in user's claim can still be found.
        if (principal?.Identity?.IsAuthenticated != true)
        {
            try
            {
                // If this extra authentication throws, the claim is read from the original
                // principal instead.
                var authResult = await context.AuthenticateAsync(IdentityConstants.ApplicationScheme);
                if (authResult?.Principal != null)
                {
                    principal = authResult.Principal;
                }
            }
            catch
            {
                // Ignore authentication errors
            }
        }
        return principal?.FindFirst(AbpClaimTypes.TenantId)?.Value;
    }

    private static string? ExtractTenantFromReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            return null;
        }

        // OIDC callback path is typically `/connect/authorize/callback?client_id=...&...&_tenant=<name>`.
        // We only need to inspect the query string of the inner URL.
        var inner = Uri.UnescapeDataString(returnUrl);
        var q = inner.IndexOf('?');
        // No '?', or a '?' as the last character, means there is no inner query to read.
        if (q < 0 || q + 1 >= inner.Length)
        {
            return null;
        }
        var queryString = inner.Substring(q + 1);
        var parsed = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(queryString);
        if (parsed.TryGetValue(TenantQueryKey, out var values))
        {
            // Only the first _tenant value is used when several are present.
            return values.FirstOrDefault();
        }
        return null;
    }
}
