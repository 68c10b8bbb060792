#pragma warning disable
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Microsoft.Extensions.DependencyInjection;
using Dispatch;
using Dispatch.IO;
using Dispatch.IO.Outbox.EfCore;
using Dispatch.IO.SSE;

namespace Dispatch.IO.Generated;

[GeneratedCode("Dispatch.IO.Generators", "1.0.0")]
internal sealed class RoutingPublisher : IPublisher
{
    private readonly IPublisher _inner;
    private readonly IServiceProvider _sp;

    private static Dictionary<Type, int> BuildRouteMap()
    {
        var d = new Dictionary<Type, int>(42);
        Type t;
        t = typeof(ValraVan.Infrastructure.Federation.FederationDispatch); d[t] = 0;
        t = typeof(ValraVan.Domain.Events.FocusCommittedEvent); d[t] = 1;
        t = typeof(ValraVan.Application.Pipeline.Workers.ReplayEnvelope); d[t] = 2;
        t = typeof(ValraVan.Webhook.Contracts.WebhookRegistrationChanged); d[t] = 3;
        t = typeof(ValraVan.Webhook.Contracts.WebhookEvent); d[t] = 4;
        t = typeof(ValraVan.Application.Abstractions.PromptCompleted); d[t] = 5;
        t = typeof(ValraVan.Application.Abstractions.PromptProgress); d[t] = 6;
        t = typeof(ValraVan.Inbox.Contracts.InboxItemEmitted); d[t] = 7;
        t = typeof(ValraVan.Inbox.Contracts.InboxItemStatusChanged); d[t] = 8;
        t = typeof(ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent); d[t] = 9;
        t = typeof(ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork); d[t] = 10;
        t = typeof(ValraVan.Domain.Events.ExperienceCreatedEvent); d[t] = 11;
        t = typeof(ValraVan.Domain.Events.ExperienceUpdatedEvent); d[t] = 12;
        t = typeof(ValraVan.Domain.Events.ExperienceRecalledEvent); d[t] = 13;
        t = typeof(ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent); d[t] = 14;
        t = typeof(ValraVan.Domain.Events.ExperienceEmbeddedEvent); d[t] = 15;
        t = typeof(ValraVan.Domain.Events.ExperienceDeletedEvent); d[t] = 16;
        t = typeof(ValraVan.Domain.Events.ExperienceTagsAddedEvent); d[t] = 17;
        t = typeof(ValraVan.Domain.Events.ExperienceEnrichmentSetEvent); d[t] = 18;
        t = typeof(ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent); d[t] = 19;
        t = typeof(ValraVan.Domain.Events.ExperienceContextSetEvent); d[t] = 20;
        t = typeof(ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent); d[t] = 21;
        t = typeof(ValraVan.Domain.Events.ExperienceFileAddedEvent); d[t] = 22;
        t = typeof(ValraVan.Domain.Events.ExperienceToolAddedEvent); d[t] = 23;
        t = typeof(ValraVan.Domain.Events.ExperienceErrorAddedEvent); d[t] = 24;
        t = typeof(ValraVan.Domain.Events.ExperienceLineageSetEvent); d[t] = 25;
        t = typeof(ValraVan.Domain.Events.ExperienceLineageItemAddedEvent); d[t] = 26;
        t = typeof(ValraVan.Domain.Events.ExperienceAlternativeAddedEvent); d[t] = 27;
        t = typeof(ValraVan.Domain.Events.ExperienceChildAddedEvent); d[t] = 28;
        t = typeof(ValraVan.Domain.Events.ExperienceAttributionSetEvent); d[t] = 29;
        t = typeof(ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent); d[t] = 30;
        t = typeof(ValraVan.Domain.Events.ExperienceContributorAddedEvent); d[t] = 31;
        t = typeof(ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent); d[t] = 32;
        t = typeof(ValraVan.Domain.Events.FocusDismissedEvent); d[t] = 33;
        t = typeof(ValraVan.Domain.Events.PhaseCompletedEvent); d[t] = 34;
        t = typeof(ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent); d[t] = 35;
        t = typeof(ValraVan.Application.Pipeline.Workers.ContextExtractedEvent); d[t] = 36;
        t = typeof(ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent); d[t] = 37;
        t = typeof(ValraVan.Application.Pipeline.Workers.OcrCompletedEvent); d[t] = 38;
        t = typeof(ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent); d[t] = 39;
        t = typeof(ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent); d[t] = 40;
        t = typeof(ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent); d[t] = 41;
        return d;
    }

    private static readonly FrozenDictionary<Type, int> _routeMap = BuildRouteMap().ToFrozenDictionary();

    public RoutingPublisher(IPublisher inner, IServiceProvider sp)
    {
        _inner = inner;
        _sp = sp;
    }

    public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class
    {
        if (_routeMap.TryGetValue(typeof(TMessage), out var routeIndex))
        {
            return routeIndex switch
            {
                0 => Route_ValraVan_Infrastructure_Federation_FederationDispatch_Async((ValraVan.Infrastructure.Federation.FederationDispatch)(object)message, ct),
                1 => Route_ValraVan_Domain_Events_FocusCommittedEvent_Async((ValraVan.Domain.Events.FocusCommittedEvent)(object)message, ct),
                2 => Route_ValraVan_Application_Pipeline_Workers_ReplayEnvelope_Async((ValraVan.Application.Pipeline.Workers.ReplayEnvelope)(object)message, ct),
                3 => Route_ValraVan_Webhook_Contracts_WebhookRegistrationChanged_Async((ValraVan.Webhook.Contracts.WebhookRegistrationChanged)(object)message, ct),
                4 => Route_ValraVan_Webhook_Contracts_WebhookEvent_Async((ValraVan.Webhook.Contracts.WebhookEvent)(object)message, ct),
                5 => Route_ValraVan_Application_Abstractions_PromptCompleted_Async((ValraVan.Application.Abstractions.PromptCompleted)(object)message, ct),
                6 => Route_ValraVan_Application_Abstractions_PromptProgress_Async((ValraVan.Application.Abstractions.PromptProgress)(object)message, ct),
                7 => Route_ValraVan_Inbox_Contracts_InboxItemEmitted_Async((ValraVan.Inbox.Contracts.InboxItemEmitted)(object)message, ct),
                8 => Route_ValraVan_Inbox_Contracts_InboxItemStatusChanged_Async((ValraVan.Inbox.Contracts.InboxItemStatusChanged)(object)message, ct),
                9 => Route_ValraVan_Plugin_Abstractions_Inbox_InboxLifecycleEvent_Async((ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent)(object)message, ct),
                10 => Route_ValraVan_CollectiveOps_Abstractions_CollectiveOpMemberWork_Async((ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork)(object)message, ct),
                11 => Route_ValraVan_Domain_Events_ExperienceCreatedEvent_Async((ValraVan.Domain.Events.ExperienceCreatedEvent)(object)message, ct),
                12 => Route_ValraVan_Domain_Events_ExperienceUpdatedEvent_Async((ValraVan.Domain.Events.ExperienceUpdatedEvent)(object)message, ct),
                13 => Route_ValraVan_Domain_Events_ExperienceRecalledEvent_Async((ValraVan.Domain.Events.ExperienceRecalledEvent)(object)message, ct),
                14 => Route_ValraVan_Domain_Events_ExperienceFeedbackReceivedEvent_Async((ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent)(object)message, ct),
                15 => Route_ValraVan_Domain_Events_ExperienceEmbeddedEvent_Async((ValraVan.Domain.Events.ExperienceEmbeddedEvent)(object)message, ct),
                16 => Route_ValraVan_Domain_Events_ExperienceDeletedEvent_Async((ValraVan.Domain.Events.ExperienceDeletedEvent)(object)message, ct),
                17 => Route_ValraVan_Domain_Events_ExperienceTagsAddedEvent_Async((ValraVan.Domain.Events.ExperienceTagsAddedEvent)(object)message, ct),
                18 => Route_ValraVan_Domain_Events_ExperienceEnrichmentSetEvent_Async((ValraVan.Domain.Events.ExperienceEnrichmentSetEvent)(object)message, ct),
                19 => Route_ValraVan_Domain_Events_ExperienceCodeExampleAddedEvent_Async((ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent)(object)message, ct),
                20 => Route_ValraVan_Domain_Events_ExperienceContextSetEvent_Async((ValraVan.Domain.Events.ExperienceContextSetEvent)(object)message, ct),
                21 => Route_ValraVan_Domain_Events_ExperienceRelatedItemAddedEvent_Async((ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent)(object)message, ct),
                22 => Route_ValraVan_Domain_Events_ExperienceFileAddedEvent_Async((ValraVan.Domain.Events.ExperienceFileAddedEvent)(object)message, ct),
                23 => Route_ValraVan_Domain_Events_ExperienceToolAddedEvent_Async((ValraVan.Domain.Events.ExperienceToolAddedEvent)(object)message, ct),
                24 => Route_ValraVan_Domain_Events_ExperienceErrorAddedEvent_Async((ValraVan.Domain.Events.ExperienceErrorAddedEvent)(object)message, ct),
                25 => Route_ValraVan_Domain_Events_ExperienceLineageSetEvent_Async((ValraVan.Domain.Events.ExperienceLineageSetEvent)(object)message, ct),
                26 => Route_ValraVan_Domain_Events_ExperienceLineageItemAddedEvent_Async((ValraVan.Domain.Events.ExperienceLineageItemAddedEvent)(object)message, ct),
                27 => Route_ValraVan_Domain_Events_ExperienceAlternativeAddedEvent_Async((ValraVan.Domain.Events.ExperienceAlternativeAddedEvent)(object)message, ct),
                28 => Route_ValraVan_Domain_Events_ExperienceChildAddedEvent_Async((ValraVan.Domain.Events.ExperienceChildAddedEvent)(object)message, ct),
                29 => Route_ValraVan_Domain_Events_ExperienceAttributionSetEvent_Async((ValraVan.Domain.Events.ExperienceAttributionSetEvent)(object)message, ct),
                30 => Route_ValraVan_Domain_Events_ExperienceAttributionUpdatedEvent_Async((ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent)(object)message, ct),
                31 => Route_ValraVan_Domain_Events_ExperienceContributorAddedEvent_Async((ValraVan.Domain.Events.ExperienceContributorAddedEvent)(object)message, ct),
                32 => Route_ValraVan_Domain_Events_ExperienceConfidenceAdjustedEvent_Async((ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent)(object)message, ct),
                33 => Route_ValraVan_Domain_Events_FocusDismissedEvent_Async((ValraVan.Domain.Events.FocusDismissedEvent)(object)message, ct),
                34 => Route_ValraVan_Domain_Events_PhaseCompletedEvent_Async((ValraVan.Domain.Events.PhaseCompletedEvent)(object)message, ct),
                35 => Route_ValraVan_Application_Pipeline_Workers_EmbeddingCompletedEvent_Async((ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent)(object)message, ct),
                36 => Route_ValraVan_Application_Pipeline_Workers_ContextExtractedEvent_Async((ValraVan.Application.Pipeline.Workers.ContextExtractedEvent)(object)message, ct),
                37 => Route_ValraVan_Application_Pipeline_Workers_EntitiesDetectedEvent_Async((ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent)(object)message, ct),
                38 => Route_ValraVan_Application_Pipeline_Workers_OcrCompletedEvent_Async((ValraVan.Application.Pipeline.Workers.OcrCompletedEvent)(object)message, ct),
                39 => Route_ValraVan_Application_Pipeline_Workers_ChunkingCompletedEvent_Async((ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent)(object)message, ct),
                40 => Route_ValraVan_Application_Pipeline_Workers_ProcessingFailedEvent_Async((ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent)(object)message, ct),
                41 => Route_ValraVan_Application_Pipeline_Workers_ArtifactFullyProcessedEvent_Async((ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent)(object)message, ct),
                _ => _inner.PublishAsync(message, ct),
            };
        }

        return _inner.PublishAsync(message, ct);
    }

    public ValueTask Fire<TMessage>(TMessage message) where TMessage : class => _inner.Fire(message);

    private async Task Route_ValraVan_Infrastructure_Federation_FederationDispatch_Async(ValraVan.Infrastructure.Federation.FederationDispatch message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Infrastructure.Federation.FederationDispatch>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Infrastructure.Federation.FederationDispatch>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_FocusCommittedEvent_Async(ValraVan.Domain.Events.FocusCommittedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.FocusCommittedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.FocusCommittedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_ReplayEnvelope_Async(ValraVan.Application.Pipeline.Workers.ReplayEnvelope message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.ReplayEnvelope>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.ReplayEnvelope>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Webhook_Contracts_WebhookRegistrationChanged_Async(ValraVan.Webhook.Contracts.WebhookRegistrationChanged message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Webhook.Contracts.WebhookRegistrationChanged>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<EventBusGateway<ValraVan.Webhook.Contracts.WebhookRegistrationChanged>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Webhook_Contracts_WebhookEvent_Async(ValraVan.Webhook.Contracts.WebhookEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Webhook.Contracts.WebhookEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<EventBusGateway<ValraVan.Webhook.Contracts.WebhookEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Abstractions_PromptCompleted_Async(ValraVan.Application.Abstractions.PromptCompleted message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Abstractions.PromptCompleted>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<EventBusGateway<ValraVan.Application.Abstractions.PromptCompleted>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Abstractions_PromptProgress_Async(ValraVan.Application.Abstractions.PromptProgress message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Abstractions.PromptProgress>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<EventBusGateway<ValraVan.Application.Abstractions.PromptProgress>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Inbox_Contracts_InboxItemEmitted_Async(ValraVan.Inbox.Contracts.InboxItemEmitted message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Inbox.Contracts.InboxItemEmitted>(message, ct).ConfigureAwait(false);
        var __t0 = _sp.GetRequiredService<DynamicTopicEventBusGateway<ValraVan.Inbox.Contracts.InboxItemEmitted>>().RouteAsync(message, ct);
        var __t1 = _sp.GetRequiredService<SseGateway<ValraVan.Inbox.Contracts.InboxItemEmitted>>().RouteAsync(message, ct);
        await Task.WhenAll(__t0, __t1).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Inbox_Contracts_InboxItemStatusChanged_Async(ValraVan.Inbox.Contracts.InboxItemStatusChanged message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Inbox.Contracts.InboxItemStatusChanged>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<DynamicTopicEventBusGateway<ValraVan.Inbox.Contracts.InboxItemStatusChanged>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Plugin_Abstractions_Inbox_InboxLifecycleEvent_Async(ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<DynamicTopicEventBusGateway<ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_CollectiveOps_Abstractions_CollectiveOpMemberWork_Async(ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceCreatedEvent_Async(ValraVan.Domain.Events.ExperienceCreatedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceCreatedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceCreatedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceUpdatedEvent_Async(ValraVan.Domain.Events.ExperienceUpdatedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceUpdatedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceUpdatedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceRecalledEvent_Async(ValraVan.Domain.Events.ExperienceRecalledEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceRecalledEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceRecalledEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceFeedbackReceivedEvent_Async(ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceEmbeddedEvent_Async(ValraVan.Domain.Events.ExperienceEmbeddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceEmbeddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceEmbeddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceDeletedEvent_Async(ValraVan.Domain.Events.ExperienceDeletedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceDeletedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceDeletedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceTagsAddedEvent_Async(ValraVan.Domain.Events.ExperienceTagsAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceTagsAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceTagsAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceEnrichmentSetEvent_Async(ValraVan.Domain.Events.ExperienceEnrichmentSetEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceEnrichmentSetEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceEnrichmentSetEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceCodeExampleAddedEvent_Async(ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceContextSetEvent_Async(ValraVan.Domain.Events.ExperienceContextSetEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceContextSetEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceContextSetEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceRelatedItemAddedEvent_Async(ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceFileAddedEvent_Async(ValraVan.Domain.Events.ExperienceFileAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceFileAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceFileAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceToolAddedEvent_Async(ValraVan.Domain.Events.ExperienceToolAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceToolAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceToolAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceErrorAddedEvent_Async(ValraVan.Domain.Events.ExperienceErrorAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceErrorAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceErrorAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceLineageSetEvent_Async(ValraVan.Domain.Events.ExperienceLineageSetEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceLineageSetEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceLineageSetEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceLineageItemAddedEvent_Async(ValraVan.Domain.Events.ExperienceLineageItemAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceLineageItemAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceLineageItemAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceAlternativeAddedEvent_Async(ValraVan.Domain.Events.ExperienceAlternativeAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceAlternativeAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceAlternativeAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceChildAddedEvent_Async(ValraVan.Domain.Events.ExperienceChildAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceChildAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceChildAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceAttributionSetEvent_Async(ValraVan.Domain.Events.ExperienceAttributionSetEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceAttributionSetEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceAttributionSetEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceAttributionUpdatedEvent_Async(ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceContributorAddedEvent_Async(ValraVan.Domain.Events.ExperienceContributorAddedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceContributorAddedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceContributorAddedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_ExperienceConfidenceAdjustedEvent_Async(ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_FocusDismissedEvent_Async(ValraVan.Domain.Events.FocusDismissedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.FocusDismissedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.FocusDismissedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Domain_Events_PhaseCompletedEvent_Async(ValraVan.Domain.Events.PhaseCompletedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Domain.Events.PhaseCompletedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Domain.Events.PhaseCompletedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_EmbeddingCompletedEvent_Async(ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_ContextExtractedEvent_Async(ValraVan.Application.Pipeline.Workers.ContextExtractedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.ContextExtractedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.ContextExtractedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_EntitiesDetectedEvent_Async(ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_OcrCompletedEvent_Async(ValraVan.Application.Pipeline.Workers.OcrCompletedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.OcrCompletedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.OcrCompletedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_ChunkingCompletedEvent_Async(ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_ProcessingFailedEvent_Async(ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }

    private async Task Route_ValraVan_Application_Pipeline_Workers_ArtifactFullyProcessedEvent_Async(ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent message, CancellationToken ct)
    {
        await _inner.PublishAsync<ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent>(message, ct).ConfigureAwait(false);
        await _sp.GetRequiredService<OutboxGateway<ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent>>().RouteAsync(message, ct).ConfigureAwait(false);
    }
}
