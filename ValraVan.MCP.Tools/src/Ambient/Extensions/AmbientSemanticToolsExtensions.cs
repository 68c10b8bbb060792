using ValraVan.Application.Abstractions.Handlers;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers.A2A;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers.Acp;
using ValraVan.MCP.Tools.McpTools.Ambient.Queries;
using ValraVan.MCP.Tools.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Extensions;

/// <summary>
/// Extension methods for registering ambient semantic tools
/// </summary>
public static class AmbientSemanticToolsExtensions
{
    /// <summary>
    /// Registers ambient semantic MCP tools
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddAmbientSemanticTools(this IServiceCollection services)
    {
        // Register infrastructure services
        services.AddScoped<IEmbeddingCacheService, EmbeddingCacheService>();
        services.AddScoped<IFocusGraphService, FocusGraphService>();
        // AddMemoryCache only adds the cache if none is present, so calling it here is harmless
        // when the host has already registered one.
        services.AddMemoryCache();
        // TryAdd leaves any loader registered earlier in place; the Add calls around it would
        // instead append a second registration that wins on single resolution.
        services.TryAddScoped<ValraVan.Application.Abstractions.Semantic.ISemanticTuningConfigLoader, ValraVan.Application.Semantic.SemanticTuningConfigLoader>();

        // Register tools
        services.AddScoped<ILandscapeQueryHandler, LandscapeQueryTool>();
        services.AddScoped<ISimilarQueryHandler, SimilarQueryTool>();
        services.AddScoped<IExploreQueryHandler, ExploreQueryTool>();
        services.AddScoped<IDrillQueryHandler, DrillQueryTool>();

        // Register commands
        services.AddScoped<IRememberCommandHandler, RememberCommandTool>();
        services.AddScoped<IForgetCommandHandler, ForgetCommandTool>();
        services.AddScoped<IAggregateCommandHandler, AggregateCommandTool>();
        services.AddScoped<IEmbedCommandHandler, EmbedCommandTool>();

        // Inbox: register the discrete MCP tools AND the unified
        // InboxLifecycleCommandTool that backs the inbox row of the
        // transition-coverage matrix (ADR-047).
        services.AddScoped<IInboxListCommandHandler, InboxListCommandTool>();
        services.AddScoped<IInboxGetCommandHandler, InboxGetCommandTool>();
        services.AddScoped<IInboxTimelineCommandHandler, InboxTimelineCommandTool>();
        // Registered as a concrete type so the four inbox handler interfaces below resolve to one
        // shared instance per scope; registering each interface against the type directly would
        // build four separate objects.
        services.AddScoped<InboxLifecycleCommandTool>();
        // Each factory returns the scoped concrete registration above, so ack, defer, resolve and
        // reject calls in the same scope hit the same object and see the same state.
        services.AddScoped<IInboxAckCommandHandler>(sp =>
            sp.GetRequiredService<InboxLifecycleCommandTool>());
        services.AddScoped<IInboxDeferCommandHandler>(sp =>
            sp.GetRequiredService<InboxLifecycleCommandTool>());
        services.AddScoped<IInboxResolveCommandHandler>(sp =>
            sp.GetRequiredService<InboxLifecycleCommandTool>());
        services.AddScoped<IInboxRejectCommandHandler>(sp =>
            sp.GetRequiredService<InboxLifecycleCommandTool>());
        services.AddScoped<InboxTools>();

        // Version commands + diagnostics (ADR-049).
        services.AddScoped<VersionCommandTool>();
        services.AddScoped<IVersionStatusCommandHandler>(sp =>
            sp.GetRequiredService<VersionCommandTool>());
        services.AddScoped<IVersionPublishCommandHandler>(sp =>
            sp.GetRequiredService<VersionCommandTool>());
        services.AddScoped<IVersionSpawnCommandHandler>(sp =>
            sp.GetRequiredService<VersionCommandTool>());
        services.AddScoped<IVersionMajorBumpCommandHandler>(sp =>
            sp.GetRequiredService<VersionCommandTool>());
        services.AddScoped<IVersionPolicyGetCommandHandler>(sp =>
            sp.GetRequiredService<VersionCommandTool>());
        services.AddScoped<IVersionPolicySetCommandHandler>(sp =>
            sp.GetRequiredService<VersionCommandTool>());
        // Registered concretely and then forwarded so anything resolving ProjectDetectCommandTool
        // directly gets the same instance as the interface.
        services.AddScoped<ProjectDetectCommandTool>();
        services.AddScoped<IProjectDetectCommandHandler>(sp =>
            sp.GetRequiredService<ProjectDetectCommandTool>());
        services.AddScoped<VersionTools>();

        // Lifecycle (ADR-049 D-5).
        services.AddScoped<ILifecycleFireCommandHandler, LifecycleFireCommandTool>();
        services.AddScoped<LifecycleTools>();

        // Lifecycle scheme registry.
        services.AddScoped<ILifecycleSchemeGetCommandHandler, LifecycleSchemeGetCommandTool>();
        services.AddScoped<ILifecycleSchemePublishCommandHandler, LifecycleSchemePublishCommandTool>();

        // Workflow definition registry.
        services.AddScoped<IWorkflowDefinitionPublishCommandHandler, WorkflowDefinitionPublishCommandTool>();
        services.AddScoped<IWorkflowDefinitionRetireCommandHandler, WorkflowDefinitionRetireCommandTool>();
        services.AddScoped<IWorkflowDefinitionGetCommandHandler, WorkflowDefinitionGetCommandTool>();
        services.AddScoped<IWorkflowDefinitionListCommandHandler, WorkflowDefinitionListCommandTool>();
        services.AddScoped<WorkflowDefinitionTools>();

        // Workflow execution state.
        services.AddScoped<IWorkflowListCommandHandler, WorkflowListCommandTool>();
        services.AddScoped<IWorkflowGetCommandHandler, WorkflowGetCommandTool>();
        services.AddScoped<IWorkflowStartCommandHandler, WorkflowStartCommandTool>();
        services.AddScoped<IWorkflowRebuildCommandHandler, WorkflowRebuildCommandTool>();
        services.AddScoped<WorkflowQueryTools>();

        // Automation rules (ADR-050).
        services.AddScoped<IAutomationRuleUpsertCommandHandler, AutomationRuleUpsertCommandTool>();
        services.AddScoped<IAutomationRuleDeleteCommandHandler, AutomationRuleDeleteCommandTool>();
        services.AddScoped<IAutomationRulePlatformEnableCommandHandler, AutomationRulePlatformEnableCommandTool>();
        services.AddScoped<IAutomationRuleListCommandHandler, AutomationRuleListCommandTool>();
        services.AddScoped<AutomationRuleTools>();

        // Validation rules (ADR-051).
        services.AddScoped<IValidationRulePublishCommandHandler, ValidationRulePublishCommandTool>();
        services.AddScoped<IValidationRuleListCommandHandler, ValidationRuleListCommandTool>();
        services.AddScoped<IValidationRuleDryRunCommandHandler, ValidationRuleDryRunCommandTool>();
        services.AddScoped<IValidationRulePromoteCommandHandler, ValidationRulePromoteCommandTool>();
        services.AddScoped<IValidationRuleRetireCommandHandler, ValidationRuleRetireCommandTool>();

        // LifecycleScheme catalogue tools (ADR-051).
        services.AddScoped<LifecycleSchemeTools>();
        services.AddScoped<ValidationRuleTools>();

        // Collective-op (ADR-052).
        // fire_and_forget semantics — pair launch with wait_for_spawn_events
        // for blocking collection.
        services.AddScoped<ICollectiveOpLaunchCommandHandler, CollectiveOpLaunchCommandTool>();
        services.AddScoped<ICollectiveOpApproveCommandHandler, CollectiveOpApproveCommandTool>();
        services.AddScoped<ICollectiveOpStatusCommandHandler, CollectiveOpStatusCommandTool>();
        services.AddScoped<ICollectiveOpCloseCommandHandler, CollectiveOpCloseCommandTool>();
        services.AddScoped<ICollectiveOpReElectCommandHandler, CollectiveOpReElectCommandTool>();
        services.AddScoped<CollectiveOpTools>();

        // Daemon-backed semantic queries (F5-b).
        services.AddScoped<AmbientSemanticTools>();

        // Focus / exploration (F5-c). FocusDataAccessor is the
        // daemon-bound persistence root shared by the focus handlers
        // registered below.
        // Focus/exploration handlers (ADR-045 D-5).
        services.AddScoped<ValraVan.MCP.Tools.McpTools.Ambient.Commands.FocusDataAccessor>();
        services.AddScoped<IFocusStageCommandHandler, FocusStageCommandHandler>();
        // Registered concretely and forwarded so the interface and the concrete type resolve to
        // one instance per scope.
        services.AddScoped<ValraVan.MCP.Tools.McpTools.Ambient.Commands.CursorUpdateCommandHandler>();
        services.AddScoped<ICursorUpdateCommandHandler>(sp =>
            sp.GetRequiredService<ValraVan.MCP.Tools.McpTools.Ambient.Commands.CursorUpdateCommandHandler>());
        services.AddScoped<IFocusJoinCommandHandler, FocusJoinCommandHandler>();
        services.AddScoped<IFocusDecideCommandHandler, FocusDecideCommandHandler>();
        services.AddScoped<IFocusStatusQueryHandler, ExplorationStatusQueryTool>();
        services.AddScoped<IFocusAttachCommandHandler, FocusAttachCommandHandler>();
        services.AddScoped<IFocusAttachmentQueryHandler, FocusAttachmentQueryHandler>();
        services.AddScoped<ExplorationTools>();
        // Each of these four lines is a separate type-to-type registration, so the container
        // builds its own RaftCommandHandler per interface within a scope; heartbeat, elect, quorum
        // and preserve do not share instance state. Forward through a concrete registration, as
        // done for the inbox, if they must share it.
        services.AddScoped<IFocusHeartbeatCommandHandler, RaftCommandHandler>();
        services.AddScoped<IFocusElectCommandHandler, RaftCommandHandler>();
        services.AddScoped<IFocusQuorumCommandHandler, RaftCommandHandler>();
        services.AddScoped<IFocusPreserveCommandHandler, RaftCommandHandler>();
        services.AddScoped<RaftTools>();
        services.AddScoped<ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.AgentSpawnManager>();
        services.AddScoped<FleetTools>();
        services.AddScoped<FocusManagementTools>();
        services.AddScoped<AgentPoolTools>();

        // ActionsTool listing (Principle 7 / iter 3)
        services.AddScoped<ValraVan.MCP.Tools.McpTools.Ambient.Commands.IActionsCommandHandler, ValraVan.MCP.Tools.McpTools.Ambient.Commands.ActionsCommandTool>();
        services.AddScoped<ActionsTool>();

        // Returns the same collection so registrations can be chained.
        return services;
    }

    /// <summary>
    /// Registers the external-agent provider SURFACE (ADR-054):
    /// the three IAgentProvider implementations + the options they read
    /// (AgentProviders config section → AgentProviderOptions; AgentBudget
    /// section → AgentBudgetOptions) + the A2A health check.
    ///
    /// Opt-in and SEPARATE from AddAmbientSemanticTools: when the composition
    /// root does not invoke this, no IAgentProvider is registered.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">Configuration root carrying the
    /// AgentProviders / AgentBudget sections.</param>
    /// <returns>The same service collection for chaining.</returns>
    public static IServiceCollection AddAgentProviders(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Options bind lazily from the section when IOptions is first resolved; a missing section
        // yields default-constructed options rather than an error.
        services.Configure<AgentProviderOptions>(
            configuration.GetSection("AgentProviders"));
        services.Configure<AgentBudgetOptions>(
            configuration.GetSection("AgentBudget"));

        // Three registrations of the same interface: resolving IEnumerable<IAgentProvider> returns
        // all of them in this order, while resolving a single IAgentProvider returns only the last
        // one, A2AAgentProvider.
        services.AddSingleton<ValraVan.Application.Abstractions.IAgentProvider, ClaudeAgentProvider>();
        services.AddSingleton<ValraVan.Application.Abstractions.IAgentProvider, AcpAgentProvider>();
        // Singleton so the one pool is shared for the whole application lifetime rather than
        // rebuilt per scope.
        services.AddSingleton<AcpConnectionPool>();
        services.AddSingleton<ValraVan.Application.Abstractions.IAgentProvider, A2AAgentProvider>();

        services.AddSingleton<AgentProviderHealthCheck>();

        return services;
    }

    /// <summary>
    /// Registers ambient semantic MCP tools with configuration
    /// </summary>
    public static IServiceCollection AddAmbientSemanticTools(
        this IServiceCollection services,
        Action<AmbientSemanticToolsOptions> configure)
    {
        // The delegate runs immediately, at registration time, so later configuration changes are
        // not reflected in this instance.
        var options = new AmbientSemanticToolsOptions();
        configure(options);
        
        // Registered as a plain singleton instance rather than through IOptions, so consumers must
        // depend on AmbientSemanticToolsOptions itself.
        services.AddSingleton(options);
        // Calling either overload more than once appends duplicate registrations; for single
        // resolution the last one wins.
        return services.AddAmbientSemanticTools();
    }
}

/// <summary>
/// Configuration options for ambient semantic tools
/// </summary>
public class AmbientSemanticToolsOptions
{
    /// <summary>
    /// Gets or sets whether to use ambient implementations
    /// </summary>
    public bool UseAmbientImplementation { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to log deprecation warnings
    /// </summary>
    public bool LogDeprecationWarnings { get; set; } = true;

    /// <summary>
    /// Gets or sets the cache TTL for embeddings
    /// </summary>
    public int EmbeddingCacheTtlMinutes { get; set; } = 5;

    /// <summary>
    /// Gets or sets the cache TTL for focus graphs
    /// </summary>
    public int FocusGraphTtlSeconds { get; set; } = 1800;
}
