using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using System;

namespace ValraVan.Configuration.Redis.Extensions;

/// <summary>
/// Configuration source for Redis-backed configuration.
/// </summary>
public class RedisConfigurationSource : IConfigurationSource
{
    /// <summary>
    /// The same provider instance goes to every configuration provider this source builds.
    /// </summary>
    private readonly IFeatureFlagProvider _featureFlagProvider;
    private readonly RedisOptions _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisConfigurationSource"/> class.
    /// </summary>
    /// <param name="featureFlagProvider">The feature flag provider.</param>
    /// <param name="options">The Redis configuration options.</param>
    public RedisConfigurationSource(IFeatureFlagProvider featureFlagProvider, RedisOptions options)
    {
        // Null arguments throw here, at registration time, not later when the configuration is
        // built.
        _featureFlagProvider = featureFlagProvider ?? throw new ArgumentNullException(nameof(featureFlagProvider));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Builds the configuration provider.
    /// </summary>
    /// <param name="builder">The configuration builder.</param>
    /// <returns>The configuration provider.</returns>
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // Each build makes a new provider, while the shared feature flag provider stays the same.
        return new RedisConfigurationProvider(_featureFlagProvider, _options);
    }
}
