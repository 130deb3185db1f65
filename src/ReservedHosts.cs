/*
 * Builds the list of hosts that never count as tenant subdomains, and tests a host against that
 * list. Load merges a built-in entry with configured ones. The configured entries are read either
 * as one comma-separated string or as an array section. The result is trimmed and de-duplicated
 * without regard to case.
 */
using Microsoft.Extensions.Configuration;

namespace Oblalix.Shared.Hosting.MultiTenancy;

public static class ReservedHosts
{
    public const string ConfigurationKey = "MultiTenancy:ReservedHosts";
    private static readonly string[] DefaultEntries = ["auth"];

    public static IReadOnlyCollection<string> Load(IConfiguration? configuration)
    {
        // The built-in entry is always present, even when configuration is null or adds nothing.
        var entries = new List<string>(DefaultEntries);
        var values = configuration?.GetSection(ConfigurationKey);
        if (values != null && values.Exists())
        {
            var configured = !string.IsNullOrWhiteSpace(values.Value)
                ? values.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : values.GetChildren().Select(x => x.Value).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim());
            entries.AddRange(configured);
        }

        return entries
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim().Trim('.', ' '))
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsReserved(string host, IReadOnlyCollection<string> reservedHosts)
    {
        if (string.IsNullOrWhiteSpace(host) || reservedHosts == null || reservedHosts.Count == 0)
        {
            return false;
        }

        var normalized = host.Trim().TrimEnd('.');
        var firstLabel = normalized.Split('.')[0];
        foreach (var entry in reservedHosts)
        {
            // An entry with a dot must equal the whole host, while a one-label entry matches only
            // the first label: 'auth' reserves 'auth.example.com' but not 'my.auth.example.com'.
            if (entry.Contains('.'))
            {
                if (!string.Equals(normalized, entry, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                return true;
            }

            if (string.Equals(firstLabel, entry, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
