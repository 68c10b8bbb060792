#nullable enable
#pragma warning disable CS1591

using System.Linq;
using Dispatch;
using Dispatch.IO.Outbox.EfCore;
using global::ValraVan.Application.Pipeline.Workers;
using global::ValraVan.Application.Abstractions;
using global::ValraVan.CollectiveOps.Abstractions;
using global::ValraVan.Domain.Events;
using global::ValraVan.Inbox.Contracts;
using global::ValraVan.Infrastructure.Federation;
using global::ValraVan.Webhook.Contracts;

namespace Dispatch.IO.Generated
{
    [global::System.CodeDom.Compiler.GeneratedCode("Dispatch.IO.Generators", "1.0.0")]
    internal static class DispatchIOServiceCollectionExtensions
    {
        public static global::Microsoft.Extensions.DependencyInjection.IServiceCollection AddDispatchIO(
            this global::Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            var __publisherDescriptor = services.FirstOrDefault(d => d.ServiceType == typeof(global::Dispatch.IPublisher));
            if (__publisherDescriptor is null)
            {
                throw new System.InvalidOperationException("AddDispatchIO() requires AddDispatch() to be called first.");
            }
            services.Remove(__publisherDescriptor);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<global::Dispatch.IPublisher>(services, sp =>
            {
                var __inner = __publisherDescriptor.ImplementationFactory is { } __f
                    ? (global::Dispatch.IPublisher)__f(sp)
                    : __publisherDescriptor.ImplementationType is { } __t
                        ? (global::Dispatch.IPublisher)global::Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService(sp, __t)
                        : __publisherDescriptor.ImplementationInstance is { } __i
                            ? (global::Dispatch.IPublisher)__i
                            : throw new System.InvalidOperationException("Cannot reconstruct IPublisher: descriptor has no factory, instance, or implementation type.");
                return new RoutingPublisher(__inner, sp);
            });
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IO.IOutboxRouteResolver, global::Dispatch.IO.Generated.OutboxRouteResolver>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IO.ITopicResolver, global::Dispatch.IO.Generated.TopicResolver>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IO.IMessageSerializer, global::Dispatch.IO.JsonMessageSerializer>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IO.IMessageTypeRegistry>(services, _sp =>
            {
                var __registry = new global::Dispatch.IO.MessageTypeRegistry();
                __registry.Register<global::ValraVan.Infrastructure.Federation.FederationDispatch>("federation-dispatch");
                __registry.Register<global::ValraVan.Domain.Events.FocusCommittedEvent>("focus-committed-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.ReplayEnvelope>("replay-envelope");
                __registry.Register<global::ValraVan.Webhook.Contracts.WebhookRegistrationChanged>("webhook-registration-changed");
                __registry.Register<global::ValraVan.Webhook.Contracts.WebhookEvent>("webhook-event");
                __registry.Register<global::ValraVan.Application.Abstractions.PromptCompleted>("prompt-completed");
                __registry.Register<global::ValraVan.Application.Abstractions.PromptProgress>("prompt-progress");
                __registry.Register<global::ValraVan.Inbox.Contracts.InboxItemEmitted>("inbox-item-emitted");
                __registry.Register<global::ValraVan.Inbox.Contracts.InboxItemStatusChanged>("inbox-item-status-changed");
                __registry.Register<global::ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent>("inbox-lifecycle-event");
                __registry.Register<global::ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>("collective-op-member-work");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceCreatedEvent>("experience-created-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceUpdatedEvent>("experience-updated-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceRecalledEvent>("experience-recalled-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent>("experience-feedback-received-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceEmbeddedEvent>("experience-embedded-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceDeletedEvent>("experience-deleted-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceTagsAddedEvent>("experience-tags-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceEnrichmentSetEvent>("experience-enrichment-set-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent>("experience-code-example-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceContextSetEvent>("experience-context-set-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent>("experience-related-item-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceFileAddedEvent>("experience-file-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceToolAddedEvent>("experience-tool-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceErrorAddedEvent>("experience-error-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceLineageSetEvent>("experience-lineage-set-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceLineageItemAddedEvent>("experience-lineage-item-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceAlternativeAddedEvent>("experience-alternative-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceChildAddedEvent>("experience-child-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceAttributionSetEvent>("experience-attribution-set-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent>("experience-attribution-updated-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceContributorAddedEvent>("experience-contributor-added-event");
                __registry.Register<global::ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent>("experience-confidence-adjusted-event");
                __registry.Register<global::ValraVan.Domain.Events.FocusDismissedEvent>("focus-dismissed-event");
                __registry.Register<global::ValraVan.Domain.Events.PhaseCompletedEvent>("phase-completed-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent>("embedding-completed-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.ContextExtractedEvent>("context-extracted-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent>("entities-detected-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.OcrCompletedEvent>("ocr-completed-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent>("chunking-completed-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent>("processing-failed-event");
                __registry.Register<global::ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent>("artifact-fully-processed-event");
                return __registry;
            });
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Infrastructure.Federation.FederationDispatch>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Infrastructure.Federation.RelayGateway>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.FocusCommittedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.FocusCommittedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.ReplayEnvelope>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.DynamicTopicEventBusGateway<global::ValraVan.Application.Pipeline.Workers.ReplayEnvelope>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Webhook.Contracts.WebhookRegistrationChanged>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Webhook.Contracts.WebhookEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Abstractions.PromptCompleted>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Abstractions.PromptProgress>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.DynamicTopicEventBusGateway<global::ValraVan.Inbox.Contracts.InboxItemEmitted>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.SSE.SseGateway<global::ValraVan.Inbox.Contracts.InboxItemEmitted>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.DynamicTopicEventBusGateway<global::ValraVan.Inbox.Contracts.InboxItemStatusChanged>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.DynamicTopicEventBusGateway<global::ValraVan.Plugin.Abstractions.Inbox.InboxLifecycleEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.CollectiveOps.Abstractions.CollectiveOpMemberWork>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceCreatedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceCreatedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceUpdatedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceUpdatedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceRecalledEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceRecalledEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceFeedbackReceivedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceEmbeddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceEmbeddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceDeletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceDeletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceTagsAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceTagsAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceEnrichmentSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceEnrichmentSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceCodeExampleAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceContextSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceContextSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceRelatedItemAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceFileAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceFileAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceToolAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceToolAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceErrorAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceErrorAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceLineageSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceLineageSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceLineageItemAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceLineageItemAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceAlternativeAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceAlternativeAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceChildAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceChildAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceAttributionSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceAttributionSetEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceAttributionUpdatedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceContributorAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceContributorAddedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.ExperienceConfidenceAdjustedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.FocusDismissedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.FocusDismissedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Domain.Events.PhaseCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Domain.Events.PhaseCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.EmbeddingCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.ContextExtractedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.ContextExtractedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.EntitiesDetectedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.OcrCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.OcrCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.ChunkingCompletedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.ProcessingFailedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.Outbox.EfCore.OutboxGateway<global::ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent>>(services);
            global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::Dispatch.IO.EventBusGateway<global::ValraVan.Application.Pipeline.Workers.ArtifactFullyProcessedEvent>>(services);
            return services;
        }
    }
}
