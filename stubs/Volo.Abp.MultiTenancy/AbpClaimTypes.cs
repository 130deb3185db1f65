// Stand-in for the ABP package Volo.Abp.Security, which NuGet here does not serve:
// only the claim type that this project reads.
namespace Volo.Abp.Security.Claims;

public static class AbpClaimTypes
{
    public static string TenantId { get; } = "tenantid";
}
