/*
 * Maps a provider name to a new dialect instance, ignoring case; for example, "MSSQL" gives a
 * SqlServerDialect. Any unknown name throws ArgumentException listing the supported providers.
 */
using global::System;

namespace ValraVan.Plugin.SqlExplorer.Dialects;

/// <summary>
/// Creates SQL dialect instances based on database provider.
/// </summary>
public static class DialectFactory
{
    public static ISqlDialect Create(string provider)
    {
        return provider.ToLowerInvariant() switch
        {
            "postgres" or "postgresql" or "npgsql" => new PostgresDialect(),
            "sqlserver" or "mssql"                => new SqlServerDialect(),
            "clickhouse" or "ch"                  => new ClickHouseDialect(),
            _ => throw new ArgumentException(
                $"Unsupported provider: {provider}. Supported: postgres, sqlserver, clickhouse")
        };
    }
}
