using System;
using ValraVan.Application.Pipeline.Workers;
using ValraVan.Inbox.Contracts;
using ValraVan.Plugin.Abstractions.Inbox;
using Dispatch.IO;
using Dispatch.IO.Outbox.EfCore;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Infrastructure.Messaging;

/// <summary>
/// Resolves the dynamic bus topic segment for transport-bound envelopes and
/// registers those routes on the dynamic topic gateway.
/// </summary>
public static class DynamicRoutingKeys
{
    /// <summary>
    /// A null message throws rather than yielding a topic like "replay."; a non-null message always
    /// gives "replay." followed by its Target.
    /// </summary>
    public static string Replay(ReplayEnvelope message) =>
        "replay." + (message ?? throw new ArgumentNullException(nameof(message))).Target;

    /// <summary>
    /// Emitted and status-changed events share one key builder, so both land on the same topic for
    /// the same item.
    /// </summary>
    public static string InboxEmitted(InboxItemEmitted message) => InboxRoutingKeys.Build(message);

    public static string InboxStatusChanged(InboxItemStatusChanged message) => InboxRoutingKeys.Build(message);

    /// <summary>
    /// Lifecycle event route: shares the inbox routing key scheme, keyed by the
    /// event's source.
    /// </summary>
    public static string InboxLifecycle(InboxLifecycleEvent message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return InboxRoutingKeys.BuildLifecycle(message.Source);
    }

    /// <summary>
    /// Binds the transport-envelope types to their bus topic on the dynamic
    /// topic gateway.
    /// </summary>
    public static IServiceCollection AddDynamicTopicRouting(this IServiceCollection services)
    {
        // Each envelope type is bound to exactly one key function; a type missing from this list
        // gets no dynamic topic from this method.
        ArgumentNullException.ThrowIfNull(services);
        services.ConfigureDynamicTopicGateway<ReplayEnvelope>(DynamicRoutingKeys.Replay);
        services.ConfigureDynamicTopicGateway<InboxItemEmitted>(DynamicRoutingKeys.InboxEmitted);
        services.ConfigureDynamicTopicGateway<InboxItemStatusChanged>(DynamicRoutingKeys.InboxStatusChanged);
        services.ConfigureDynamicTopicGateway<InboxLifecycleEvent>(DynamicRoutingKeys.InboxLifecycle);
        return services;
    }
}
