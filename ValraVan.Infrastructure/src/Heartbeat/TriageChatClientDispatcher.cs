using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ValraVan.Application.Heartbeat;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// The single thing the proactive recommender asks for a model, which reads the stored
/// <see cref="EffectiveTriage"/> on every call and answers with whichever driver that says.
///
/// Triage can be switched while the process is running, and the recommender keeps its
/// client for the lifetime of the process. So the client cannot be resolved once at start
/// and left alone: it would keep talking to whatever driver was set when the process
/// happened to boot. Asking the runtime per call makes every call use the route that is
/// configured at that moment, with no restart.
/// </summary>
public sealed class TriageChatClientDispatcher(
    IServiceProvider services,
    IHeartbeatTriageRuntime runtime,
    ILogger<TriageChatClientDispatcher> logger) : ITriageChatClient
{
    private volatile string _lastModelName = "triage (no call yet)";

    /// <summary>
    /// The model that the most recent call actually went to, so it reports the call that was
    /// really made, not the one that would have been made by whatever the options were at boot.
    /// </summary>
    public string ModelName => _lastModelName;

    /// <summary>
    /// Every call reads the runtime afresh and builds a new client, so nothing from an earlier call
    /// is reused; two concurrent calls may land on different drivers if the triage is switched
    /// between them.
    /// </summary>
    public async Task<T> ChatStructuredAsync<T>(ValraVan.AI.Embeddings.ChatRequest request, CancellationToken ct = default)
        where T : class
    {
        EffectiveTriage effective = await runtime.GetAsync(ct).ConfigureAwait(false);
        ITriageChatClient client = BuildClient(effective);

        // Resolved before the call rather than after it, so a model that fails is still the
        // model that says which provider failed.
        _lastModelName = client.ModelName;

        return await client.ChatStructuredAsync<T>(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Names the client that the runtime says should answer.
    ///
    /// Both drivers live in this assembly and can both be resolved. An agent provider is a
    /// registered implementation (Application.Abstractions). If the agent driver is asked for
    /// but its provider is not registered, the call still has to be answered: the HTTP driver
    /// takes over rather than the call failing on a recoverable configuration mistake.
    /// </summary>
    private ITriageChatClient BuildClient(EffectiveTriage effective)
    {
        // The options are copied into a fixed IOptions, so the built client sees exactly the
        // settings read for this call and not whatever is bound in the container.
        IOptions<HeartbeatTriageOptions> frozen = Options.Create(effective.Options);

        if (string.Equals(effective.Options.Driver, "agent", StringComparison.OrdinalIgnoreCase))
        {
            // The provider id match is case-insensitive, like the driver name, so "Agent" and
            // "agent" pick the same route; with no providers registered at all, this is false and
            // the HTTP driver answers.
            bool hasProvider = services
                .GetServices<Application.Abstractions.IAgentProvider>()
                .Any(p => string.Equals(
                    p.ProviderId,
                    effective.Options.AgentProviderId,
                    StringComparison.OrdinalIgnoreCase));

            if (hasProvider)
            {
                return ActivatorUtilities.CreateInstance<AgentTriageChatClient>(services, frozen);
            }

            // Logged rather than thrown because a mistyped provider id is the most likely way
            // to get here, and the operator who picked it should hear about it from the log.
            logger.LogWarning(
                "Triage is set to agent provider '{Provider}', which is not registered; " +
                "answering over HTTP instead.",
                effective.Options.AgentProviderId);
        }

        // Reached for any driver value other than "agent", including null or a misspelling, so
        // HTTP is the default route.
        return ActivatorUtilities.CreateInstance<HttpTriageChatClient>(services, frozen);
    }
}
