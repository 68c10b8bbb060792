using System.Data.Common;

namespace ValraVan.Plugin.SqlEdge;

/// <summary>
/// Extract the bare host from a SQL connection string for SSRF classification.
/// Handles the common keys: <c>Server</c>, <c>Data Source</c>, <c>Host</c>,
/// <c>Addr</c>, <c>Address</c>, <c>Network Address</c>. Strips port +
/// instance qualifiers (<c>host,1433</c>, <c>host\\instance</c>).
/// Returns null when no recognised key is present so the caller can
/// decide whether a missing host is fatal or just unverifiable.
/// </summary>
public static class SqlConnectionHost
{
    public static string? Extract(string connectionString)
    {
        DbConnectionStringBuilder builder;
        try
        {
            builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        }
        catch
        {
            // Unparseable input is reported as null, like a string with no host key.
            return null;
        }

        // The first key that yields a non-empty host wins, and builder lookup ignores key case.
        foreach (var key in new[] { "host", "server", "data source", "addr", "address", "network address" })
            if (builder.TryGetValue(key, out var raw) && raw is not null)
            {
                var s = raw.ToString();
                if (string.IsNullOrWhiteSpace(s)) continue;
                s = s.Trim();

                // Strip the SQL Server "tcp:" protocol prefix.
                if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
                    s = s[4..];

                // Strip port / instance suffixes the SQL providers allow.
                s = s.Split(',')[0].Split('\\')[0].Trim();
                // Example: "tcp:db1,1433" gives "db1". A value that strips to empty moves on to
                // the next key.
                if (s.Length > 0) return s;
            }

        return null;
    }
}
