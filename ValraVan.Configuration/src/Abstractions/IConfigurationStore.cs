namespace ValraVan.Configuration.Abstractions;

/// <summary>Reads keyed configuration values from a shared store.</summary>
public interface IConfigurationReader
{
    /// <summary>Returns the stored value, or <paramref name="defaultValue"/> when the key is absent.</summary>
    Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Keys starting with <paramref name="prefix"/> (all keys when null).</summary>
    Task<IReadOnlyList<string>> ListKeysAsync(string? prefix, CancellationToken cancellationToken = default);

    /// <summary>Raw stored values for keys starting with <paramref name="prefix"/> (all when null).</summary>
    Task<IReadOnlyDictionary<string, string>> GetAllAsync(string? prefix, CancellationToken cancellationToken = default);
}

/// <summary>Writes keyed configuration values to a shared store.</summary>
public interface IConfigurationWriter
{
    Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default);

    /// <summary>Returns whether the key existed.</summary>
    Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);

    Task SetManyAsync(IReadOnlyDictionary<string, string> values, TimeSpan? expiry = null, CancellationToken cancellationToken = default);
}

/// <summary>Notifies of changes to keys in a shared store.</summary>
public interface IConfigurationObservable
{
    /// <summary>
    /// Calls <paramref name="onChange"/> for keys equal to <paramref name="keyPattern"/>, or starting
    /// with it when it ends in '*'. Dispose the result to stop.
    /// </summary>
    IDisposable Subscribe(string keyPattern, Action<ConfigurationChangeEvent> onChange);
}

/// <summary>A shared configuration store: reader, writer and change notifications in one.</summary>
public interface IConfigurationStore : IConfigurationReader, IConfigurationWriter, IConfigurationObservable
{
}
