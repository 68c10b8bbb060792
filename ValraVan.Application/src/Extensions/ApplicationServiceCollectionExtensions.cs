/*
 * Builds the application layer's dependency-injection registrations in a single extension call on
 * the service collection. Experience work is split across concrete command, query and embedding
 * services and a coordinating IExperienceService, whose role interfaces are resolved through it.
 * Gateways, caches, semantic helpers, validators, a resilience policy and actor use cases follow,
 * each with its lifetime fixed here. Most entries use Add, so calling the method twice registers
 * them twice. The TryAdd entries keep any registration made before this call.
 */
using FluentValidation;

using ValraVan.Application.Abstractions.Experience;
using ValraVan.Application.Abstractions.Semantic;
using ValraVan.Application.Interfaces;
using ValraVan.Application.Resilience;
using ValraVan.Application.Semantic;
using ValraVan.Application.Services;
using ValraVan.Application.Validation;
using ValraVan.AI.Embeddings;
using ValraVan.Domain.Aggregates;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
namespace ValraVan.Application.Extensions
{
    public static class ApplicationServiceCollectionExtensions
    {
        public static IServiceCollection AddValraVanApplicationServices(
            this IServiceCollection services)
        {
            // ---------------------------------------------------------
            // Application services
            // ---------------------------------------------------------
            services.AddScoped<ExperienceCommandService>();
            services.AddScoped<ExperienceQueryService>();
            // The command, query and embedding services are registered by concrete class, with no
            // interface, so consumers must ask for the class type itself.
            services.AddScoped<ExperienceEmbeddingService>();

            // ---------------------------------------------------------
            // IExperienceService — coordinator
            // ---------------------------------------------------------
            services.AddScoped<IExperienceService, ExperienceService>();

            // ---------------------------------------------------------
            // Role interfaces → delegate to IExperienceService
            // ---------------------------------------------------------
            services.AddScoped<IExperienceCommands>(sp =>
                sp.GetRequiredService<IExperienceService>());

            // Each role interface is a factory that returns the scope's IExperienceService. Within
            // one scope, asking for commands, queries, embedding or the coordinator therefore
            // yields the same instance. This compiles only because IExperienceService converts
            // implicitly to each role interface.
            services.AddScoped<IExperienceQueries>(sp =>
                sp.GetRequiredService<IExperienceService>());

            // Disposal stays with the IExperienceService registration, because the factory returns
            // an existing scoped instance rather than constructing a new one.
            services.AddScoped<IExperienceEmbedding>(sp =>
                sp.GetRequiredService<IExperienceService>());

            // ---------------------------------------------------------
            // Experience upsert gateway
            // ---------------------------------------------------------
            services.AddScoped<IExperienceUpsertGateway,
                ExperienceUpsertGateway>();

            // ---------------------------------------------------------
            // Conversation cache
            // ---------------------------------------------------------
            services.AddScoped<IConversationCacheService,
                ConversationCacheService>();

            // ---------------------------------------------------------
            // Experience category attach / detach
            // ---------------------------------------------------------
            services.AddScoped<IExperienceCategoryService,
                ExperienceCategoryService>();

            // ---------------------------------------------------------
            // Agent thread service
            // ---------------------------------------------------------
            services.AddScoped<IAgentThreadService,
                AgentThreadService>();

            // ---------------------------------------------------------
            // Experience graph service
            // ---------------------------------------------------------
            services.AddScoped<IExperienceGraphService,
                ExperienceGraphService>();

            // ---------------------------------------------------------
            // Memory cache
            // ---------------------------------------------------------
            services.AddMemoryCache();

            // ---------------------------------------------------------
            // Semantic config loader
            // ---------------------------------------------------------
            services.TryAddScoped<
                ISemanticTuningConfigLoader,
                SemanticTuningConfigLoader>();

            // ---------------------------------------------------------
            // Semantic text provider
            // ---------------------------------------------------------
            services.AddSingleton<
                ISemanticTextProvider<Experience>,
                ExperienceSemanticTextProvider>();

            // ---------------------------------------------------------
            // Validation
            // ---------------------------------------------------------
            services.AddValidatorsFromAssemblyContaining<CreateExperienceValidator>();

            // ---------------------------------------------------------
            // Resilience pipeline
            // ---------------------------------------------------------
            services.AddSingleton<IApplicationResiliencePolicy>(sp =>
                new ApplicationResiliencePolicy(
                    new ApplicationResilienceOptions(),
                    sp.GetRequiredService<
                        ILogger<ApplicationResiliencePolicy>>()));

            // ---------------------------------------------------------
            // Datasource actors (the data upload endpoints)
            // ---------------------------------------------------------
            services.TryAddSingleton<ValraVan.Application.Abstractions.UseCases.IActorStore,
                ValraVan.Application.UseCases.InMemoryActorStore>();
            // The actor use cases are scoped, but the IActorStore above is a singleton. Every
            // request therefore reads and writes the same in-memory store for the life of the
            // application. That store is added with TryAddSingleton, so a store registered before
            // this call takes its place.
            services.AddScoped<ValraVan.Application.UseCases.CreateActor.CreateActorUseCase>();
            services.AddScoped<ValraVan.Application.UseCases.UpdateActor.UpdateActorUseCase>();
            services.AddScoped<ValraVan.Application.UseCases.RenameActor.RenameActorUseCase>();
            services.AddScoped<ValraVan.Application.UseCases.DeleteActor.DeleteActorUseCase>();

            // Returning the same collection lets callers chain further registrations.
            return services;
        }
    }
}
