/*
 * Implements ABP's tenant store by asking the gateway's AdministrationService over HTTP and
 * keeping the answers in a process-wide cache. Both FindAsync overloads check their input, build a
 * cache key and a request path, and pass them to FindCoreAsync. FindCoreAsync returns a cached
 * entry or joins the one shared fetch for that key. FetchAndCacheAsync makes the request and
 * stores a found tenant under both its name key and its id key, while definite not-found answers
 * are cached for a shorter time. The HttpClient, the cache and the in-flight table are static, so
 * every instance shares them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace Oblalix.Shared.Hosting.MultiTenancy;

public class ApiTenantStore : ITenantStore
{
    /// <summary>
    /// One client serves every instance and call; its 10-second timeout surfaces as
    /// TaskCanceledException, which FetchAndCacheAsync turns into an uncached null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Maps a key to a tenant, or to null for a cached miss; keys start with the gateway base URL,
    /// so stores set up for different gateways never share entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one pending fetch per key, so concurrent lookups of the same tenant make a
    /// single HTTP request.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<TenantConfiguration?>>> InFlight =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Reaching this count makes Store clear the whole cache rather than evict single entries.
    /// </summary>
    private const int MaxCacheEntries = 2000;
    private readonly string _gatewayBaseUrl;
    private readonly TimeSpan _cacheTtl;
    private readonly TimeSpan _negativeCacheTtl;

    public ApiTenantStore(IConfiguration configuration)
    {
        _gatewayBaseUrl = configuration["RemoteServices:Default:BaseUrl"]?.TrimEnd('/') ?? "https://api.gateway.example";
        // Defaults are 600 seconds for found tenants and 30 for misses; zero or less makes Store
        // skip caching that kind of answer.
        _cacheTtl = TimeSpan.FromSeconds(ReadSeconds(configuration, "MultiTenancy:TenantStoreCacheSeconds", 600));
        _negativeCacheTtl = TimeSpan.FromSeconds(ReadSeconds(configuration, "MultiTenancy:TenantStoreNegativeCacheSeconds", 30));
    }

    public Task<TenantConfiguration?> FindAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Task.FromResult<TenantConfiguration?>(null);
        }

        // The raw name is escaped for the query string, while the cache key uses its trimmed,
        // upper-cased form.
        return FindCoreAsync(NameKey(name), $"/api/AdministrationService/tenant/by-name?name={Uri.EscapeDataString(name)}");
    }

    public Task<TenantConfiguration?> FindAsync(Guid id)
    {
        if (id == Guid.Empty)
        {
            return Task.FromResult<TenantConfiguration?>(null);
        }
        return FindCoreAsync(IdKey(id), $"/api/AdministrationService/tenant/{id}");
    }
    public TenantConfiguration? Find(string name) => FindAsync(name).GetAwaiter().GetResult();
    public TenantConfiguration? Find(Guid id) => FindAsync(id).GetAwaiter().GetResult();
    public Task<IReadOnlyList<TenantConfiguration>> GetListAsync(bool includeDetails = false) =>
        Task.FromResult<IReadOnlyList<TenantConfiguration>>(new List<TenantConfiguration>());

    private async Task<TenantConfiguration?> FindCoreAsync(string cacheKey, string requestPath)
    {
        // A hit may hold null, meaning a cached not-found, and it returns without any request.
        if (TryGetCached(cacheKey, out var cached))
        {
            return cached;
        }

        // ExecutionAndPublication runs the factory once even when several callers read Value at
        // the same moment.
        var inFlight = InFlight.GetOrAdd(cacheKey, _ => new Lazy<Task<TenantConfiguration?>>(
            () => FetchAndCacheAsync(cacheKey, requestPath),
            LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return await inFlight.Value.ConfigureAwait(false);
        }
        finally
        {
            // Any caller may own the Lazy, so the winner cannot also release
            // it. Remove it after the shared completion; RemoveInFlight only
            // deletes this exact completed instance so concurrent waiters on a
            // new attempt keep theirs.
            RemoveInFlight(cacheKey, inFlight);
        }
    }

    private async Task<TenantConfiguration?> FetchAndCacheAsync(string cacheKey, string requestPath)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.GetAsync(_gatewayBaseUrl + requestPath).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Gateway unreachable or timed out: fail open too, and cache nothing.
            return null;
        }

        using var responseScope = response;
        // A definite not-found is cached with the negative TTL, so an unknown tenant reaches the
        // gateway at most once in that period.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent)
        {
            Store(cacheKey, null);
            return null;
        }

        // Fail open for the request, but do not cache a transient failure.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            Store(cacheKey, null);
            return null;
        }

        // Both lookup responses carry the tenant's id and name.
        var data = JsonSerializer.Deserialize<TenantLookupEntity>(json, JsonSerializerOptions.Web);
        // A missing id deserializes to Guid.Empty, and both cases are treated like not-found.
        if (data?.Id is not { } id || id == Guid.Empty)
        {
            Store(cacheKey, null);
            return null;
        }

        var tenant = new TenantConfiguration(id, data.Name ?? string.Empty);
        // Storing under both keys lets a later lookup by the other key hit; e.g. an id lookup
        // returning the name Acme also fills the key ending in |name|ACME.
        Store(NameKey(tenant.Name), tenant);
        Store(IdKey(tenant.Id), tenant);
        return tenant;
    }

    private static void RemoveInFlight(string key, Lazy<Task<TenantConfiguration?>> task)
    {
        // This overload removes the key only while it still maps to this exact Lazy instance.
        InFlight.TryRemove(new KeyValuePair<string, Lazy<Task<TenantConfiguration?>>>(key, task));
    }

    private bool TryGetCached(string key, out TenantConfiguration? value)
    {
        value = null;
        if (!Cache.TryGetValue(key, out var entry))
        {
            return false;
        }
        // Expired entries are removed only when they are read.
        if (entry.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            Cache.TryRemove(key, out _);
            return false;
        }
        value = entry.Value;
        return true;
    }

    private void Store(string key, TenantConfiguration? value)
    {
        var ttl = value is null ? _negativeCacheTtl : _cacheTtl;
        if (ttl <= TimeSpan.Zero)
        {
            return;
        }
        // Keep the cache bounded: once the entry limit is reached, start over.
        if (Cache.Count >= MaxCacheEntries)
        {
            Cache.Clear();
        }
        Cache[key] = new CacheEntry(value, DateTimeOffset.UtcNow.Add(ttl));
    }

    /// <summary>
    /// Trimming and upper-casing make name keys case-insensitive: ' acme ' and 'ACME' share one
    /// entry.
    /// </summary>
    private string NameKey(string name) => _gatewayBaseUrl + "|name|" + name.Trim().ToUpperInvariant();
    private string IdKey(Guid id) => $"{_gatewayBaseUrl}|id|{id:D}";

    /// <summary>
    /// Missing or non-integer values use the fallback; negative numbers are kept as they are.
    /// </summary>
    private static int ReadSeconds(IConfiguration configuration, string key, int fallback) =>
        int.TryParse(configuration[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    private sealed record CacheEntry(TenantConfiguration? Value, DateTimeOffset ExpiresAt);
    private sealed record TenantLookupEntity
    {
        public Guid Id { get; init; }
        public string? Name { get; init; }
    }
}
