namespace ValraVan.Configuration.Abstractions;

/// <summary>Who a feature is evaluated for; overrides apply per tenant, then per user.</summary>
public interface IFeatureContext
{
    string? TenantId { get; }
    string? UserId { get; }
}

/// <summary>Reads feature flags and feature values.</summary>
public interface IFeatureFlagReader
{
    Task<bool> IsEnabledAsync(string featureKey, CancellationToken cancellationToken = default);

    Task<bool> IsEnabledAsync(string featureKey, IFeatureContext context, CancellationToken cancellationToken = default);

    Task<T?> GetValueAsync<T>(string featureKey, T? defaultValue = null, CancellationToken cancellationToken = default) where T : class;
}

/// <summary>Writes feature flags and feature values.</summary>
public interface IFeatureFlagWriter
{
    Task SetValueAsync<T>(string featureKey, T value, CancellationToken cancellationToken = default) where T : class;

    Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>Notifies of feature flag changes.</summary>
public interface IFeatureFlagObservable
{
    /// <summary>Calls <paramref name="onChange"/> with the key and new value (null when removed).</summary>
    IDisposable Subscribe(string featureKey, Action<string, object?> onChange);
}

/// <summary>Feature flags: reader, writer and change notifications in one.</summary>
public interface IFeatureFlagProvider : IFeatureFlagReader, IFeatureFlagWriter, IFeatureFlagObservable
{
}
