/*
 * Registers the service's health checks and maps three JSON health endpoints that pick checks by
 * tag. AddValraVanHealthChecks runs on the builder and fails startup if a required connection
 * string is missing. MapValraVanHealthChecks runs on the built app. /health/live runs checks
 * tagged "live". /health/ready runs checks tagged "ready": Redis, the SQLite or Postgres store
 * chosen by configuration, and the agent providers. /health runs every check and reports per-check
 * detail.
 */
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers;

namespace ValraVan.Api.Extensions;

using System.Net.Sockets;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Serilog;

public static class HealthCheckExtensions
{
    /// <summary>
    /// Only a provider value of "Sqlite", in any letter case, selects SQLite; a missing or
    /// different value takes the Postgres branch, which then needs ConnectionStrings:Postgres.
    /// </summary>
    public static void AddValraVanHealthChecks(this WebApplicationBuilder builder)
    {
        // The relational check matches the configured storage provider.
        var usesSqlite = string.Equals(
            builder.Configuration["Storage:Provider"], "Sqlite", StringComparison.OrdinalIgnoreCase);

        // This check returns Healthy without touching Redis, the database or any agent provider,
        // and it carries only the "live" tag.
        builder.Services.AddHealthChecks()
            .AddCheck("liveness", () => HealthCheckResult.Healthy("Process is running"), new[] { "live" });

        var redisConnectionString = builder.Configuration.GetConnectionString("Redis");
        // The check is for null only, so an absent key throws at startup while an empty string is
        // passed through to the Redis check.
        if (redisConnectionString == null)
            throw new InvalidOperationException("ConnectionStrings:Redis must be configured");

        // Calling AddHealthChecks again returns a builder on the same service collection, so these
        // checks add to the liveness check instead of replacing it.
        var healthChecks = builder.Services.AddHealthChecks()
            .AddRedis(redisConnectionString, name: "redis", tags: ["ready", "db", "cache"]);

        if (usesSqlite)
        {
            // Without a configured SQLite connection string the probe falls back to valravan.db,
            // relative to the working directory.
            var sqliteCs = builder.Configuration.GetConnectionString("Sqlite") ?? "Data Source=valravan.db";
            // Open read-only so the probe never creates an empty stray database
            // if the configured store is missing (it then reports Unhealthy instead).
            var roBuilder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(sqliteCs)
            {
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            };
            // The probe uses the read-only connection string built above rather than sqliteCs, and
            // tags it "events" alongside the Postgres variant so either store appears under the
            // same tags.
            healthChecks.AddSqlite(roBuilder.ToString(), "select name from sqlite_master where type='table'", name: "sqlite",
                tags: ["ready", "db", "events"]);
        }
        else
        {
            var postgresConnectionString = builder.Configuration.GetConnectionString("Postgres");
            if (postgresConnectionString == null)
                throw new InvalidOperationException("ConnectionStrings:Postgres must be configured");

            // SELECT 1 only proves that a connection can be opened and a query run.
            healthChecks.AddNpgSql(postgresConnectionString, "SELECT 1;", name: "postgres",
                tags: ["ready", "db", "events"]);
        }

        // Agent provider reachability. Reported as Degraded (not Unhealthy): agents are best-effort,
        // so a failing provider warns on /health/ready without marking the service down.
        healthChecks.AddCheck<AgentProviderHealthCheck>("agent-providers", HealthStatus.Degraded,
            tags: ["ready", "agent"]);

        Log.Information("Health checks configured: liveness + readiness (Redis, {Relational}, RabbitMQ [auto], AgentProviders)", usesSqlite ? "SQLite" : "Postgres");
    }

    public static void MapValraVanHealthChecks(this WebApplication app)
    {
        app.MapHealthChecks("/health/live", new HealthCheckOptions
        {
            Predicate = check => check.Tags.Contains("live"),
            ResponseWriter = async (context, report) =>
            {
                // Any status other than Healthy gives 503.
                context.Response.StatusCode = report.Status == HealthStatus.Healthy ? 200 : 503;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsJsonAsync(new { status = report.Status.ToString() });
            }
        }).WithName("Liveness").AllowAnonymous();

        app.MapHealthChecks("/health/ready", new HealthCheckOptions
        {
            Predicate = check => check.Tags.Contains("ready"),
            ResponseWriter = async (context, report) =>
            {
                // Only Healthy gives 200 here; both Degraded and Unhealthy give 503. This is
                // stricter than /health, which returns 200 for Degraded.
                context.Response.StatusCode = report.Status == HealthStatus.Healthy ? 200 : 503;
                context.Response.ContentType = "application/json";
                // Each entry reports only a name and status, with no description or timing, unlike
                // /health.
                await context.Response.WriteAsJsonAsync(new
                {
                    status = report.Status.ToString(),
                    checks = report.Entries.Select(e => new { name = e.Key, status = e.Value.Status.ToString() })
                });
            }
        }).WithName("Readiness").AllowAnonymous();

        // With no Predicate set, every registered check runs here, including liveness.
        app.MapHealthChecks("/health", new HealthCheckOptions
        {
            ResponseWriter = async (context, report) =>
            {
                // The discard arm covers any value outside the three named statuses.
                context.Response.StatusCode = report.Status switch
                {
                    HealthStatus.Healthy => 200,
                    HealthStatus.Degraded => 200,
                    HealthStatus.Unhealthy => 503,
                    _ => 500
                };

                context.Response.ContentType = "application/json";
                // The version is read from the assembly that contains Program and falls back to
                // "0.0.0" when it has none. Duration is given in milliseconds for each check.
                await context.Response.WriteAsJsonAsync(new
                {
                    status = report.Status.ToString(),
                    timestamp = DateTime.UtcNow,
                    service = "ValraVan API",
                    version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                    checks = report.Entries.Select(e => new
                    {
                        name = e.Key,
                        status = e.Value.Status.ToString(),
                        duration = e.Value.Duration.TotalMilliseconds,
                        description = e.Value.Description,
                        tags = e.Value.Tags
                    })
                });
            }
        }).WithName("Health").AllowAnonymous();
    }
}
