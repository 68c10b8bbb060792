/*
 * Registers a singleton secret resolver with the service container from three host-builder entry
 * points. Each entry point first hands an optional configure callback a
 * ValraVanConfigurationBuilder over the same services and configuration. The resolver looks up
 * whatever ISecretProvider is registered when it is first resolved, and unwraps SecureValue
 * instances through it. So the provider may be added by the callback or anywhere else before the
 * container is built.
 */
using ValraVan.Configuration.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ValraVan.Configuration
{
    /// <summary>
    /// Extension methods for IHostBuilder to enable ValraVan configuration providers.
    /// </summary>
    public static class HostBuilderExtensions
    {
        /// <summary>
        /// Adds ValraVan secure configuration providers.
        /// </summary>
        /// <param name="hostBuilder">The host builder.</param>
        /// <param name="configure">Optional configuration callback.</param>
        public static IHostBuilder AddValraVanConfiguration(
            this IHostBuilder hostBuilder,
            Action<ValraVanConfigurationBuilder> configure = null)
        {
            // Work is deferred into ConfigureServices, so the callback runs only when the host is
            // built and sees the finished context configuration.
            hostBuilder.ConfigureServices((context, services) =>
            {
                if (configure != null)
                {
                    // No configuration builder is passed on this path, so ConfigurationBuilder is
                    // null and callbacks cannot add sources through it here.
                    ValraVanConfigurationBuilder builder = new(services, context.Configuration, null);
                    configure(builder);
                }

                RegisterProviders(services, context.Configuration);
            });

            return hostBuilder;
        }

        /// <summary>
        /// Adds ValraVan secure configuration providers for IHostApplicationBuilder.
        /// </summary>
        /// <param name="builder">The host application builder.</param>
        /// <param name="configure">Optional configuration callback.</param>
        public static IHostApplicationBuilder AddValraVanConfiguration(
            this IHostApplicationBuilder builder,
            Action<ValraVanConfigurationBuilder> configure = null)
        {
            if (configure != null)
            {
                // The host application builder's Configuration serves both as readable
                // configuration and as the builder for new sources, and the callback runs
                // immediately rather than at build time.
                ValraVanConfigurationBuilder gridBuilder = new(builder.Services, builder.Configuration, builder.Configuration);
                configure(gridBuilder);
            }

            RegisterProviders(builder.Services, builder.Configuration);

            return builder;
        }

        /// <summary>
        /// Adds ValraVan secure configuration providers for WebApplicationBuilder.
        /// </summary>
        /// <param name="builder">The web application builder.</param>
        /// <param name="configure">Optional configuration callback.</param>
        public static WebApplicationBuilder AddValraVanConfiguration(
            this WebApplicationBuilder builder,
            Action<ValraVanConfigurationBuilder> configure = null)
        {
            if (configure != null)
            {
                ValraVanConfigurationBuilder gridBuilder = new(builder.Services, builder.Configuration, builder.Configuration);
                configure(gridBuilder);
            }

            RegisterProviders(builder.Services, builder.Configuration);

            return builder;
        }

        private static void RegisterProviders(
            IServiceCollection services,
            IConfiguration configuration)
        {
            // The factory runs once, on first resolution; calling an AddValraVanConfiguration
            // overload twice adds a second registration, and a single-service lookup gets the last
            // one.
            services.AddSingleton<ISecureValueResolver>(sp =>
            {
                // GetService yields null when no provider is registered, which is tolerated here
                // so the failure surfaces only when a value is actually resolved.
                ISecretProvider? secretProvider = sp.GetService<ISecretProvider>();
                return new SecureValueResolver(secretProvider);
            });
        }
    }

    /// <summary>
    /// Concrete implementation of ISecureValueResolver.
    /// </summary>
    public class SecureValueResolver : ISecureValueResolver
    {
        private readonly ISecretProvider? SecretProvider;

        public SecureValueResolver(ISecretProvider? secretProvider)
        {
            this.SecretProvider = secretProvider;
        }

        public async Task<T> ResolveAsync<T>(SecureValue<T> secureValue) where T : class
        {
            if (this.SecretProvider is null)
                throw new InvalidOperationException("No ISecretProvider registered. Configure Vault or another secret provider.");

            // Stays default if RevealAsync never invokes the callback; otherwise holds the
            // revealed value once the await completes.
            T result = default!;
            await secureValue.RevealAsync(async value => {
                result = value;
                await Task.CompletedTask.ConfigureAwait(false);
            }, this.SecretProvider).ConfigureAwait(false);
            return result;
        }
    }
}
