using System.Globalization;
using Dispatch.IO;
using ValraVan.Domain.Inbox;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application.Schemes;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using InboxLifecycleEnvelope = ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent;

namespace ValraVan.Api.Services;

/// <summary>
/// Moves a tracker item through its lifecycle scheme as its inbox thread moves: each inbox
/// lifecycle event of the bridge's source fires the scheme transition of the same class (ack,
/// defer, resolve completed/rejected, reopen, escalate, comment, workflow step approved/rejected),
/// whose effects run the tracker's plugin operations. Dormant unless <c>{section}:Enabled</c>.
/// </summary>
public abstract class InboxLifecycleBridge(
    IEventBus bus, IServiceScopeFactory scopes, IConfiguration configuration, ILogger logger) : BackgroundService
{
    /// <summary>Configuration section, e.g. <c>Inbox:JiraLifecycleBridge</c>.</summary>
    protected abstract string Section { get; }

    /// <summary>The scheme an event's thread follows, or null when the event is not this bridge's.</summary>
    protected abstract LifecycleScheme? SchemeFor(InboxLifecycleEnvelope envelope);

    /// <summary>The tracker entity the thread stands for.</summary>
    protected abstract string EntityIdFor(string aggregateKey);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!configuration.GetValue<bool>($"{Section}:Enabled")) return;

        var subscription = await bus.SubscribeAsync<InboxLifecycleEnvelope>(
            HandleAsync,
            new SubscriptionOptions { QueueName = Section.Replace(':', '-').ToLowerInvariant(), RoutingKey = "inbox.lifecycle.*" },
            stoppingToken).ConfigureAwait(false);
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            await subscription.UnsubscribeAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Fires the transition of one event; false when the event has none here or the fire failed.</summary>
    public async Task<bool> HandleAsync(InboxLifecycleEnvelope envelope, CancellationToken ct)
    {
        var scheme = SchemeFor(envelope);
        var transition = TransitionFor(envelope);
        if (scheme is null || transition is null) return false;

        var tenant = envelope.ActorScope.TenantId;
        var entityId = EntityIdFor(envelope.AggregateKey);
        var context = envelope.Properties.ToDictionary(p => "properties." + p.Key, p => p.Value, StringComparer.Ordinal);
        context["entityId"] = entityId;
        context["aggregateKey"] = envelope.AggregateKey;

        try
        {
            await using var scope = scopes.CreateAsyncScope();
            // The tracker values behind the key (a GitHub issue's repo and number) fill the
            // scheme's {{repo}}/{{number}} effect parameters.
            foreach (var enricher in scope.ServiceProvider.GetServices<IAggregateKeyEnricher>()
                         .Where(e => string.Equals(e.Source, envelope.Source, StringComparison.OrdinalIgnoreCase)))
                foreach (var (key, value) in enricher.Enrich(envelope.AggregateKey) ?? new Dictionary<string, object>())
                    context.TryAdd(key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            await EnsureMirrorAsync(scope.ServiceProvider, scheme, tenant, entityId, ct).ConfigureAwait(false);
            var result = await scope.ServiceProvider.GetRequiredService<ILifecycleEnginePort>().FireAsync(
                scheme,
                new EntityRef(scheme.AdapterKey, scheme.SchemeId, entityId, tenant),
                new LifecycleActor(tenant, envelope.ActorScope.UserId, envelope.ActorScope.Email),
                transition,
                new Dictionary<string, object?>(),
                new Dictionary<string, object?>(),
                context,
                ct).ConfigureAwait(false);
            if (!result.Success)
                logger.LogWarning("{Section}: {Transition} on {Key} refused: {Error}", Section, transition, envelope.AggregateKey, result.ErrorCode);
            return result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "{Section}: {Transition} on {Key} failed", Section, transition, envelope.AggregateKey);
            return false;
        }
    }

    /// <summary>
    /// The plugin side owns the <c>inbox_lifecycle_status</c> mirror the scheme's status adapter
    /// reads and moves: the first time the bridge meets an entity its row is written at the
    /// scheme's initial state.
    /// </summary>
    private static async Task EnsureMirrorAsync(IServiceProvider services, LifecycleScheme scheme, string tenant, string entityId, CancellationToken ct)
    {
        await using var db = await services.GetRequiredService<IDbContextFactory<ValraVanDbContext>>().CreateDbContextAsync(ct).ConfigureAwait(false);
        if (await db.InboxLifecycleStatuses.AnyAsync(
                x => x.TenantId == tenant && x.AdapterKey == scheme.AdapterKey && x.EntityId == entityId, ct).ConfigureAwait(false))
            return;
        db.InboxLifecycleStatuses.Add(new InboxLifecycleStatusEntity
            { TenantId = tenant, AdapterKey = scheme.AdapterKey, EntityId = entityId, StatusId = scheme.InitialStateId });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>The scheme transition name an inbox lifecycle action maps to; null for actions with none.</summary>
    public static string? TransitionFor(InboxLifecycleEnvelope envelope) => envelope.Action switch
    {
        InboxLifecycleAction.Ack or InboxLifecycleAction.Acked => "ack",
        InboxLifecycleAction.Defer or InboxLifecycleAction.Deferred => "defer",
        InboxLifecycleAction.Resolve or InboxLifecycleAction.Resolved =>
            envelope.Properties.TryGetValue("Resolution", out var resolution)
            && !string.Equals(resolution, "Completed", StringComparison.OrdinalIgnoreCase)
                ? "resolve_rejected"
                : "resolve_completed",
        InboxLifecycleAction.Reopen or InboxLifecycleAction.Reopened => "reopen",
        InboxLifecycleAction.Escalate or InboxLifecycleAction.Escalated => "escalate",
        InboxLifecycleAction.Comment or InboxLifecycleAction.Commented => "comment",
        InboxLifecycleAction.WorkflowStepApproved => "step_approved",
        InboxLifecycleAction.WorkflowStepRejected => "step_rejected",
        _ => null,
    };
}

/// <summary>Jira issues (<c>jira:issue:{key}</c> threads) through the <c>jira-issue</c> scheme.</summary>
public sealed class InboxJiraLifecycleBridge(
    IEventBus bus, IServiceScopeFactory scopes, IConfiguration configuration, ILogger<InboxJiraLifecycleBridge> logger)
    : InboxLifecycleBridge(bus, scopes, configuration, logger)
{
    private static readonly LifecycleScheme Scheme = JiraIssueScheme.Build();

    protected override string Section => "Inbox:JiraLifecycleBridge";

    protected override LifecycleScheme? SchemeFor(InboxLifecycleEnvelope envelope)
        => string.Equals(envelope.Source, "jira", StringComparison.OrdinalIgnoreCase) ? Scheme : null;

    protected override string EntityIdFor(string aggregateKey) => aggregateKey[(aggregateKey.LastIndexOf(':') + 1)..];
}

/// <summary>GitHub issues and pull requests through the <c>github-issue</c> / <c>github-pr</c> schemes.</summary>
public sealed class InboxGithubLifecycleBridge(
    IEventBus bus, IServiceScopeFactory scopes, IConfiguration configuration, ILogger<InboxGithubLifecycleBridge> logger)
    : InboxLifecycleBridge(bus, scopes, configuration, logger)
{
    private static readonly LifecycleScheme Issue = GithubItemScheme.BuildIssue();
    private static readonly LifecycleScheme Pr = GithubItemScheme.BuildPr();

    protected override string Section => "Inbox:GithubLifecycleBridge";

    protected override LifecycleScheme? SchemeFor(InboxLifecycleEnvelope envelope)
    {
        if (!string.Equals(envelope.Source, "github", StringComparison.OrdinalIgnoreCase)) return null;
        if (envelope.AggregateKey.StartsWith("github:pr:", StringComparison.Ordinal)) return Pr;
        return envelope.AggregateKey.StartsWith("github:issue:", StringComparison.Ordinal) ? Issue : null;
    }

    protected override string EntityIdFor(string aggregateKey) => aggregateKey;
}

/// <summary>Registration of the inbox lifecycle bridges.</summary>
public static class InboxLifecycleBridgeServiceCollectionExtensions
{
    public static IServiceCollection AddInboxJiraLifecycleBridge(this IServiceCollection services)
        => services.AddHostedService<InboxJiraLifecycleBridge>();

    public static IServiceCollection AddInboxGithubLifecycleBridge(this IServiceCollection services)
        => services.AddHostedService<InboxGithubLifecycleBridge>();
}
