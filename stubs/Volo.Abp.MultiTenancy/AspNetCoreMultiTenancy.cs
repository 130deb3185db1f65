// Stand-in for the ABP package Volo.Abp.AspNetCore.MultiTenancy, which NuGet here does not
// serve: its module and UseMultiTenancy(), only as far as this project calls them.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.AspNetCore.MultiTenancy
{
    public class AbpAspNetCoreMultiTenancyModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddSingleton<ICurrentTenant, CurrentTenant>();
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpMultiTenancyApplicationBuilderExtensions
    {
        // Asks the resolvers in order; runs the rest of the pipeline as the tenant the store knows.
        public static IApplicationBuilder UseMultiTenancy(this IApplicationBuilder app)
        {
            return app.Use(async (http, next) =>
            {
                var services = http.RequestServices;
                var context = new TenantResolveContext();
                foreach (var contributor in services.GetRequiredService<IOptions<AbpTenantResolveOptions>>().Value.TenantResolvers)
                {
                    await contributor.ResolveAsync(context);
                    if (context.Handled || !string.IsNullOrWhiteSpace(context.TenantIdOrName))
                    {
                        break;
                    }
                }

                TenantConfiguration? tenant = null;
                if (!string.IsNullOrWhiteSpace(context.TenantIdOrName))
                {
                    var store = services.GetRequiredService<ITenantStore>();
                    tenant = Guid.TryParse(context.TenantIdOrName, out var id)
                        ? await store.FindAsync(id)
                        : await store.FindAsync(context.TenantIdOrName);
                }

                var currentTenant = services.GetRequiredService<ICurrentTenant>();
                // An unknown name or id only lets the request go on unchanged here, whereas ABP's
                // middleware reports the tenant as not found.
                if (tenant is null || tenant.Id == currentTenant.Id)
                {
                    await next(http);
                    return;
                }
                using (currentTenant.Change(tenant.Id, tenant.Name))
                {
                    await next(http);
                }
            });
        }
    }
}
