/*
 * Sets up the shared multi-tenancy services for the hosts. The gateway-backed ApiTenantStore
 * replaces any earlier ITenantStore registration. A TenantResolveContributor, built with the HTTP
 * context accessor and the reserved host list, is put first in ABP's tenant resolver list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.AspNetCore.MultiTenancy;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Shared.Hosting.MultiTenancy;

/// <summary>
/// Common ABP module for the multi-tenant hosts. It replaces the tenant store
/// with one backed by the gateway API and registers the host-based tenant
/// resolver ahead of ABP's own contributors. It depends on ABP's
/// AspNetCore.MultiTenancy module so the hosts only have to depend on this
/// one wrapper.
/// </summary>
[DependsOn(typeof(AbpAspNetCoreMultiTenancyModule))]
public class TelvofenSharedHostingMultiTenancyModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Tenants are looked up through the gateway API instead of the local database.
        context.Services.Replace(ServiceDescriptor.Transient<ITenantStore, ApiTenantStore>());
        // The reserved host list is read once here and captured by the contributor for the app's
        // lifetime.
        var reservedHosts = ReservedHosts.Load(context.Services.GetConfiguration());
        Configure<AbpTenantResolveOptions>(options =>
        {
            // Index 0 puts this contributor ahead of every contributor already in the list.
            options.TenantResolvers.Insert(
                0,
                new TenantResolveContributor(
                    context.Services.GetRequiredService<IHttpContextAccessor>(),
                    reservedHosts));
        });
    }
}
