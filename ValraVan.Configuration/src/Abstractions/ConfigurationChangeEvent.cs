namespace ValraVan.Configuration.Abstractions;

/// <summary>A change to one key of a configuration store.</summary>
public sealed class ConfigurationChangeEvent
{
    public string Key { get; init; } = string.Empty;

    /// <summary>The new raw value; null when deleted, expired or not carried by the notification.</summary>
    public string? NewValue { get; init; }

    public ConfigurationChangeType ChangeType { get; init; }

    public DateTimeOffset Timestamp { get; init; }
}

/// <summary>What happened to a configuration key.</summary>
public enum ConfigurationChangeType
{
    Created,
    Deleted,
    Expired,
}
