using ValraVan.Ambient.EfCore.Extensions;
using ValraVan.Ambient.Extensions;
using ValraVan.Ambient.Qdrant.Extensions;
using ValraVan.Api.WebSocket;
using ValraVan.Application.Abstractions;
using ValraVan.MCP.Tools.McpTools.Ambient.Extensions;
using ValraVan.MCP.Tools.McpTools.Diagnostics.Extensions;
using ValraVan.MCP.Tools.McpTools.Graph.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ValraVan.Api.Extensions;

public static class AmbientDataLayerExtensions
{
    public static void AddAmbientDataLayer(this WebApplicationBuilder builder)
    {
        // Ambient architecture: CQRS handlers + EF Core + Qdrant semantic search
        builder.Services.AddAmbientEfCore();
        builder.Services.AddAmbientQdrant(options =>
        {
            // Semantic matches scoring below 0.7 are dropped; raising it returns fewer, closer
            // hits.
            options.ScoreThreshold = 0.7f;
            // Searches that name no collection go to "entities".
            options.DefaultCollection = "entities";
        });

        // Repositories and semantic tool handlers.
        builder.Services.AddAmbientRepositories();
        builder.Services.AddAmbientSemanticTools();

        // Agent providers from configuration.
        builder.Services.AddAgentProviders(builder.Configuration);

        // Bridge agent provider: prompts are correlated with their replies, and a
        // background listener completes the pending prompts.
        builder.Services.AddSingleton<BridgePromptCorrelator>();
        // The bridge is registered as one more IAgentProvider next to the configured providers,
        // and it shares the singleton correlator with the listener.
        builder.Services.AddSingleton<IAgentProvider, BridgeAgentProvider>();
        // Only the hosted listener completes pending bridge prompts; without it, prompts sent
        // through the bridge stay pending.
        builder.Services.AddHostedService<BridgePromptCompletionListener>();

        // Graph tools
        builder.Services.AddGraphToolHandlers(); // CQRS: graph tool handlers

        // Diagnostics tools
        builder.Services.AddDiagnosticsToolHandlers(); // CQRS: diagnostics tool handlers

        // Written through the static Serilog logger, so it is logged only if that logger is
        // already configured when this runs.
        Log.Information("Ambient data access layer configured: EfCore (primary), Qdrant (semantic), SemanticTools (CQRS handlers)");
    }
}
