namespace ValraVan.Ambient.EfCore.Extensions;

/// <summary>
/// Represents configuration options for Ambient Entity Framework Core integration, including
/// migration behavior, query logging, and command timeout settings.
/// </summary>
public class AmbientEfCoreOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether all Ambient entities will be
    /// automatically migrated to the database when the application starts.
    /// </summary>
    public bool AutoMigrate { get; set; } = false;

    /// <summary>
    /// Gets or sets the maximum time, in seconds, to wait for a database command to complete before timing
    /// out.
    /// </summary>
    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets the EnableQueryLogging property to indicate whether
    /// AmbientEF query logging is enabled.
    /// </summary>
    /// <remarks>Enabling query logging can help with diagnosing performance issues
    /// by providing detailed information about the SQL queries executed by the AmbientEF.
    /// However, it may also lead to increased log file sizes and potential performance
    /// overhead, so use it judiciously, especially in production environments.
    /// </remarks>
    public bool EnableQueryLogging { get; set; } = false;
}
