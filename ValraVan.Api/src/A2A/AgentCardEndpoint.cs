/*
 * Serves the anonymous A2A agent card, which describes this service to other agents: its name, the
 * /a2a call address, four skills, streaming support and bearer-token authentication. The card is
 * built fresh on each request. The address in it is taken from the request itself, so the
 * request's Host is checked first against the AllowedHosts setting.
 */
using ValraVan.Api.A2A.Models;
using System.Text.Json;

namespace ValraVan.Api.A2A;

public static class AgentCardEndpoint
{
    public static void MapAgentCard(this WebApplication app)
    {
        app.MapGet("/.well-known/agent-card.json", (HttpContext ctx, IConfiguration config) =>
        {
            var allowedHosts = config["AllowedHosts"] ?? "*";
            // A missing AllowedHosts setting counts as "*", which skips the check. Otherwise the
            // setting is split on ';' and each entry is compared to the request host, without its
            // port, as an exact name ignoring case.
            if (allowedHosts != "*")
            {
                // For example, with AllowedHosts set to "a.test;b.test", a request for B.TEST:8080
                // passes and one for c.test gets a 400.
                var hostValue = ctx.Request.Host.Host;
                var hosts = allowedHosts.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (!hosts.Any(h => h.Equals(hostValue, StringComparison.OrdinalIgnoreCase)))
                    return Results.BadRequest("Invalid Host header");
            }

            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            var card = new A2AAgentCard
            {
                Name = "ValraVan",
                Description = "Enterprise knowledge coherence and multi-agent orchestration platform. " +
                    "Supports semantic search, focus management, multi-cursor exploration, and agent fleet coordination.",
                Version = "1.0.0",
                Url = $"{baseUrl}/a2a",
                Capabilities = new A2ACapabilities
                {
                    Streaming = true,
                    PushNotifications = false
                },
                Skills = new List<A2ASkill>
                {
                    new() { Id = "semantic-search", Name = "Semantic Search", Description = "Search knowledge base using semantic similarity" },
                    new() { Id = "knowledge-store", Name = "Knowledge Store", Description = "Store and retrieve knowledge items" },
                    new() { Id = "focus-exploration", Name = "Focus Exploration", Description = "Multi-agent collaborative exploration of topics" },
                    new() { Id = "fleet-management", Name = "Fleet Management", Description = "Register and manage agent fleet" }
                },
                SecuritySchemes = new Dictionary<string, A2ASecurityScheme>
                {
                    ["bearer"] = new() { Type = "http", Scheme = "bearer" }
                }
            };
            return Results.Json(card);
        }).WithName("GetAgentCard").AllowAnonymous();
    }
}
