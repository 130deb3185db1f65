// Stand-in for the gateway (RemoteServices:Default:BaseUrl), which can't be had here: serves
// the two tenant lookups that ApiTenantStore calls, from tenants.json beside it.
using System.Text.Json;

var tenants = JsonSerializer.Deserialize<Tenant[]>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tenants.json")), JsonSerializerOptions.Web)!;

var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/api/AdministrationService/tenant/by-name", (string name) =>
    tenants.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) is { } tenant
        ? Results.Ok(tenant)
        : Results.NotFound());
app.MapGet("/api/AdministrationService/tenant/{id:guid}", (Guid id) =>
    tenants.FirstOrDefault(t => t.Id == id) is { } tenant ? Results.Ok(tenant) : Results.NotFound());
app.Run();

record Tenant(Guid Id, string Name);
