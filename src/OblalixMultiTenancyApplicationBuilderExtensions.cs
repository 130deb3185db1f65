/*
 * Adds one extension that registers TenantResolutionMiddleware and then ABP's multi-tenancy
 * middleware on the pipeline, in that order.
 */
using Microsoft.AspNetCore.Builder;

namespace Oblalix.Shared.Hosting.MultiTenancy;

/// <summary>
/// Extension methods that wire the Oblalix multi-tenancy middlewares together.
/// TenantResolutionMiddleware must run BEFORE ABP's UseMultiTenancy
/// so that ICurrentTenant is populated by our cookie/user-claim logic before
/// ABP can fall back to the domain / header resolver contributors.
/// </summary>
public static class OblalixMultiTenancyApplicationBuilderExtensions
{
    public static IApplicationBuilder UseOblalixMultiTenancy(this IApplicationBuilder app)
    {
        app.UseMiddleware<TenantResolutionMiddleware>();
        app.UseMultiTenancy();
        // Returns the same builder so calls can be chained.
        return app;
    }
}
