// Stand-in for the ABP package Volo.Abp.MultiTenancy, which NuGet here does not serve:
// only the members that this project calls.
namespace Volo.Abp.MultiTenancy;

public class TenantConfiguration(Guid id, string name)
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
}

public interface ITenantStore
{
    Task<TenantConfiguration?> FindAsync(string name);
    Task<TenantConfiguration?> FindAsync(Guid id);
}

public interface ICurrentTenant
{
    Guid? Id { get; }
    string? Name { get; }
    IDisposable Change(Guid? id, string? name = null);
}

public class CurrentTenant : ICurrentTenant
{
    private static readonly AsyncLocal<(Guid? Id, string? Name)> Current = new();

    public Guid? Id => Current.Value.Id;
    public string? Name => Current.Value.Name;

    public IDisposable Change(Guid? id, string? name = null)
    {
        var previous = Current.Value;
        Current.Value = (id, name);
        return new Restore(() => Current.Value = previous);
    }

    private sealed class Restore(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}

public interface ITenantResolveContext
{
    string? TenantIdOrName { get; set; }
    bool Handled { get; set; }
}

public class TenantResolveContext : ITenantResolveContext
{
    public string? TenantIdOrName { get; set; }
    public bool Handled { get; set; }
}

public interface ITenantResolveContributor
{
    string Name { get; }
    Task ResolveAsync(ITenantResolveContext context);
}

public class AbpTenantResolveOptions
{
    /// <summary>
    /// Starts empty here; ABP's options start with a contributor that reads the tenant from the
    /// current user.
    /// </summary>
    public List<ITenantResolveContributor> TenantResolvers { get; } = [];
}
