/*
 * Bridges the triage settings page and the triage runtime. Reading merges the runtime's effective
 * options with context the page needs: whether a classifier is configured, whether stored settings
 * exist, worker co-location, the registered provider ids and a best-effort agent list. Saving and
 * resetting first require an admin role. Saving then checks each field in turn, returns the first
 * failure as a status message, and only then writes normalized options together with the caller's
 * user id. Failures come back as (false, message) tuples rather than exceptions; a null settings
 * argument is the only case that throws.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Heartbeat;
using ValraVan.Hosting;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side triage settings service: DB ⇄ view-model translation, the admin gate and
/// validation, in front of the <see cref="IHeartbeatTriageRuntime"/>.
/// </summary>
public sealed class ServerHeartbeatTriageSettingsService : IUiHeartbeatTriageSettingsService
{
    private IHeartbeatTriageRuntime runtime;
    private IEnumerable<IAgentProvider> providers;
    private IAgentRegistry registry;
    private IIdentityContext identity;
    private IConfiguration configuration;
    private ILogger<ServerHeartbeatTriageSettingsService> logger;
    /// <summary>
    /// These are the allowed values for the matching fields. SaveAsync compares against them
    /// ignoring case, so 'HTTP' or 'sonnet' pass and are stored exactly as given.
    /// </summary>
    private static readonly string[] Drivers = ["http", "agent"];
    private static readonly string[] Tiers = ["Haiku", "Sonnet", "Opus"];
    private static readonly string[] Scopes = ["keyed", "all"];

    public ServerHeartbeatTriageSettingsService(
        IHeartbeatTriageRuntime runtime,
        IEnumerable<IAgentProvider> providers,
        IAgentRegistry registry,
        IIdentityContext identity,
        IConfiguration configuration,
        ILogger<ServerHeartbeatTriageSettingsService> logger)
    {
        this.runtime = runtime;
        this.providers = providers;
        this.registry = registry;
        this.identity = identity;
        this.configuration = configuration;
        this.logger = logger;
    }

    public async Task<UiTriageSettings> GetAsync(CancellationToken ct = default)
    {
        var effective = await runtime.GetAsync(ct);
        var options = effective.Options;

        IReadOnlyList<UiTriageAgent> agents;
        try
        {
            // The agent list is best-effort: any failure except cancellation is logged at debug
            // level and the page gets an empty list, so the form still loads. Each agent shows its
            // friendly name, falling back to Name when that is blank.
            var all = await registry.GetAvailableAsync(null, ct);
            agents = all.Select(a => new UiTriageAgent(
                a.AgentId,
                string.IsNullOrWhiteSpace(a.FriendlyName) ? a.Name : a.FriendlyName)).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "Agent list unavailable for the triage settings page");
            agents = Array.Empty<UiTriageAgent>();
        }

        // HasStoredSettings needs a second runtime call inside the initializer. Provider ids pass
        // through Distinct, so an id registered by several providers appears once.
        return new UiTriageSettings
        {
            Enabled = options.Enabled,
            Driver = options.Driver,
            Endpoint = options.Endpoint,
            ChatModel = options.ChatModel,
            Temperature = options.Temperature,
            MaxTokens = options.MaxTokens,
            AgentProviderId = options.AgentProviderId,
            AgentModelTier = options.AgentModelTier,
            AgentTimeoutSeconds = options.AgentTimeoutSeconds,
            ModelScope = options.ModelScope,
            AttachSummaryToItemThread = options.AttachSummaryToItemThread,
            SynthesizeNotes = options.SynthesizeNotes,
            SynthesisReplyTo = options.SynthesisReplyTo,
            EscalationAgentId = options.EscalationAgentId,
            SynthesisAgentId = options.SynthesisAgentId,
            PulseIntervalSeconds = options.PulseIntervalSeconds,
            ActiveStatePulseIntervalSeconds = options.ActiveStatePulseIntervalSeconds,
            ActivityWindowSeconds = options.ActivityWindowSeconds,
            ClassifierConfigured = effective.ClassifierConfigured,
            HasStoredSettings = await runtime.HasStoredSettingsAsync(ct),
            WorkersCoLocated = WorkerColocation.AreCoLocated(configuration),
            AvailableProviders = providers.Select(p => p.ProviderId).Distinct().ToList(),
            AvailableAgents = agents,
        };
    }

    public async Task<(bool Ok, string Status)> SaveAsync(UiTriageSettings settings, CancellationToken ct = default)
    {
        // A null argument throws; every other problem is reported through the returned status.
        ArgumentNullException.ThrowIfNull(settings);

        // Either role name is accepted. The check runs before any field validation, so a non-admin
        // only ever sees the role message.
        if (!identity.IsInRole("admin") && !identity.IsInRole("ValraVan-admin"))
            return (false, "Changing triage settings requires the admin role.");
        if (!Drivers.Contains(settings.Driver, StringComparer.OrdinalIgnoreCase))
            return (false, $"Driver must be one of: {string.Join(", ", Drivers)}.");
        if (!Tiers.Contains(settings.AgentModelTier, StringComparer.OrdinalIgnoreCase))
            return (false, $"Model tier must be one of: {string.Join(", ", Tiers)}.");
        if (!Scopes.Contains(settings.ModelScope, StringComparer.OrdinalIgnoreCase))
            return (false, $"Model scope must be one of: {string.Join(", ", Scopes)}.");
        if (!string.IsNullOrWhiteSpace(settings.Endpoint) && !Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out _))
            return (false, "The endpoint is not an absolute URL.");
        // Ranges are inclusive. For example, a timeout of 5 or 300 passes, while 4 or 301 is
        // rejected.
        if (settings.AgentTimeoutSeconds is < 5 or > 300)
            return (false, "The agent timeout must be between 5 and 300 seconds.");
        if (settings.PulseIntervalSeconds is < 10 or > 3600)
            return (false, "The pulse interval must be between 10 and 3600 seconds.");
        if (settings.MaxTokens is < 16 or > 4096)
            return (false, "Max tokens must be between 16 and 4096.");
        if (settings.Temperature is < 0f or > 2f)
            return (false, "Temperature must be between 0 and 2.");
        // The provider must be registered only when the agent driver is chosen; with the http
        // driver, any AgentProviderId is stored unchecked. The message lists the registered ids.
        if (string.Equals(settings.Driver, "agent", StringComparison.OrdinalIgnoreCase)
            && !providers.Any(p => string.Equals(p.ProviderId, settings.AgentProviderId, StringComparison.OrdinalIgnoreCase)))
            return (false, $"Agent provider '{settings.AgentProviderId}' is not registered on this instance. Available: {string.Join(", ", providers.Select(p => p.ProviderId))}.");

        // Blank endpoint and id fields are stored as null and the others are trimmed, so
        // whitespace-only input clears them. The caller's user id travels with the save.
        await runtime.SaveAsync(new HeartbeatTriageOptions
        {
            Enabled = settings.Enabled,
            Driver = settings.Driver,
            Endpoint = string.IsNullOrWhiteSpace(settings.Endpoint) ? null : settings.Endpoint.Trim(),
            ChatModel = settings.ChatModel,
            Temperature = settings.Temperature,
            MaxTokens = settings.MaxTokens,
            AgentProviderId = settings.AgentProviderId,
            AgentModelTier = settings.AgentModelTier,
            AgentTimeoutSeconds = settings.AgentTimeoutSeconds,
            ModelScope = settings.ModelScope,
            AttachSummaryToItemThread = settings.AttachSummaryToItemThread,
            SynthesizeNotes = settings.SynthesizeNotes,
            SynthesisReplyTo = Trimmed(settings.SynthesisReplyTo),
            EscalationAgentId = Trimmed(settings.EscalationAgentId),
            SynthesisAgentId = Trimmed(settings.SynthesisAgentId),
            PulseIntervalSeconds = settings.PulseIntervalSeconds,
            ActiveStatePulseIntervalSeconds = settings.ActiveStatePulseIntervalSeconds,
            ActivityWindowSeconds = settings.ActivityWindowSeconds,
        }, identity.UserId, ct);
        return (true, string.Empty);
    }

    /// <summary>
    /// Reset uses the same admin gate as save but takes no input and hands straight to the runtime.
    /// </summary>
    public async Task<(bool Ok, string Status)> ResetAsync(CancellationToken ct = default)
    {
        if (!identity.IsInRole("admin") && !identity.IsInRole("ValraVan-admin"))
            return (false, "Resetting triage settings requires the admin role.");
        await runtime.ResetAsync(ct);
        return (true, string.Empty);
    }

    /// <summary>
    /// For example, '  ops  ' becomes 'ops', while '' or '   ' becomes null.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
