// Plays the ABP web host's part and no more: an ABP application that depends on the module,
// calls UseOblalixMultiTenancy() and answers every request with the current tenant.
using Oblalix.Shared.Hosting.MultiTenancy;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

var builder = WebApplication.CreateBuilder(args);
var abpApplication = await builder.Services.AddApplicationAsync<ExampleModule>();
var app = builder.Build();
await abpApplication.InitializeAsync(app.Services);
app.UseOblalixMultiTenancy();
app.Map("/{**path}", (ICurrentTenant tenant) => $"tenant id: {tenant.Id}\ntenant name: {tenant.Name}\n");
await app.RunAsync();

[DependsOn(typeof(TelvofenSharedHostingMultiTenancyModule))]
public class ExampleModule : AbpModule;
