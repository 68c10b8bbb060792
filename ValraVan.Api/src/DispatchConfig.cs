using ValraVan.Application.Heartbeat.Models;
using ValraVan.Domain.Events;
using ValraVan.Infrastructure.Federation;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Host.Dispatch;
using ValraVan.Webhook.Contracts;
using Dispatch;
using Dispatch.IO;
using Dispatch.IO.Outbox.EfCore;
using Dispatch.IO.SSE;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Pipeline.Workers;
using ValraVan.Inbox.Contracts;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.Api;

/// <summary>
/// Maps each message type to its pipeline behaviours, delivery gateways and bus topic. Routes
/// registered for one type run in the order listed, so outbox-first entries persist before the bus
/// sees them.
/// </summary>
public sealed class DispatchConfig : IMediatorConfiguration
{
    public void Configure(MediatorBuilder builder)
    {
        // Every plugin command passes the enabled gate before the consent behaviour, so a disabled
        // plugin is rejected without a consent check.
        builder.ForAll<IPluginCommand>()
            .Pipe<PluginEnabledGate>()
            .Pipe<ConsentPipelineBehavior>();

        // Plugin events — cross-app via Dispatch.IO channel.
        builder.ForAll<IPluginEvent>()
            .Route<OutboxGateway<IPluginEvent>>()
            .Route<EventBusGateway<IPluginEvent>>()
            .Topic("plugin.events");

        // Platform heartbeat — no outbox history.
        builder.For<SystemEvent>().AllowFire();

        // Domain lifecycle events — cross-app outbox + event delivery for SignalR/WebSocket consumers.
        builder.ForAll<IExperienceLifecycleEvent>()
            .Route<OutboxGateway<IExperienceLifecycleEvent>>()
            .Route<EventBusGateway<IExperienceLifecycleEvent>>()
            .Topic("experience.lifecycle");

        // Focus integration events use the same outbox-plus-bus pattern as lifecycle events, on
        // their own topic so consumers can subscribe separately.
        builder.ForAll<IFocusIntegrationEvent>()
            .Route<OutboxGateway<IFocusIntegrationEvent>>()
            .Route<EventBusGateway<IFocusIntegrationEvent>>()
            .Topic("focus.lifecycle");

        // Federation — outbox for all messages, in-process handler for FederationDispatch.
        builder.For<FederationDispatch>()
            .Route<OutboxGateway<FederationDispatch>>()
            .Route<RelayGateway>();

        // Committed focus events get a dedicated topic apart from the general focus lifecycle
        // stream.
        builder.For<FocusCommittedEvent>()
            .Route<OutboxGateway<FocusCommittedEvent>>()
            .Route<EventBusGateway<FocusCommittedEvent>>()
            .Topic("focus.committed");

        // WorkItem results — cross-app delivery for SignalR/WebSocket consumers.
        builder.ForAll<IWorkerResultEvent>()
            .Route<OutboxGateway<IWorkerResultEvent>>()
            .Route<EventBusGateway<IWorkerResultEvent>>()
            .Topic("worker.results");

        // Replay envelopes — persisted to the outbox, then delivered on a dynamic topic.
        builder.For<ValraVan.Application.Pipeline.Workers.ReplayEnvelope>()
            .Route<OutboxGateway<ValraVan.Application.Pipeline.Workers.ReplayEnvelope>>()
            .Route<DynamicTopicEventBusGateway<ValraVan.Application.Pipeline.Workers.ReplayEnvelope>>();

        // Webhook registration changes
        builder.For<WebhookRegistrationChanged>()
            .Route<EventBusGateway<WebhookRegistrationChanged>>()
            .Topic("webhook.registrations");

        // Webhook events — delivery over the event bus
        builder.For<WebhookEvent>()
            .Route<EventBusGateway<WebhookEvent>>()
            .Topic("webhook.events");

        // Outbound prompt progress + completion — bus events.
        builder.For<PromptCompleted>()
            .Route<EventBusGateway<PromptCompleted>>()
            .Topic("prompt-completed");
        // Progress and completion use separate topics and skip the outbox, so missed progress
        // updates are not replayed.
        builder.For<PromptProgress>()
            .Route<EventBusGateway<PromptProgress>>()
            .Topic("prompt-progress");

        // Inbox item lifecycle events — dynamic-topic bus delivery plus SSE.
        builder.For<InboxItemEmitted>()
            .Route<DynamicTopicEventBusGateway<InboxItemEmitted>>()
            .Route<SseGateway<InboxItemEmitted>>();

        // Status changes go only to the dynamic-topic bus, not to SSE like emitted items.
        builder.For<InboxItemStatusChanged>()
            .Route<DynamicTopicEventBusGateway<InboxItemStatusChanged>>();

        // Tracker inbox lifecycle notifications.
        builder.For<InboxLifecycleEvent>()
            .Route<DynamicTopicEventBusGateway<InboxLifecycleEvent>>();

        // CollectiveOp member-work — outbox first, then the event bus topic.
        builder.For<ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>()
            .Route<OutboxGateway<ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>>()
            .Route<EventBusGateway<ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>>()
            .Topic("collectiveop.member.work");
    }
}
