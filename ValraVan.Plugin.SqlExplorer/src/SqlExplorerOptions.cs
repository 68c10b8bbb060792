using ValraVan.Bridge;

namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// Settings of the SQL explorer (section <c>Plugins:SqlExplorer</c>): the connection definitions
/// and the default query limits. Handlers add user-only connections to <see cref="Connections"/>
/// at run time, each under its owner's user id.
/// </summary>
public sealed class SqlExplorerOptions
{
    /// <summary>Connection names the plugin knows, with the provider each one uses.</summary>
    public List<ConnectionDefinition> Connections { get; set; } = [];

    /// <summary>Command timeout given to every opened connection.</summary>
    public int DefaultQueryTimeoutSeconds { get; set; } = 30;

    /// <summary>Most rows any query or catalog listing returns; 0 or less means no cap.</summary>
    public int DefaultRowLimit { get; set; } = 1000;

    /// <summary>
    /// The guard on server connection hosts (section <c>Plugins:SqlExplorer:Ssrf</c>): loopback,
    /// link-local and metadata hosts are refused unless the operator allows them here.
    /// </summary>
    public BridgeSsrfOptions Ssrf { get; set; } = new();
}

/// <summary>
/// A named connection: its name and the provider (postgres, sqlserver, clickhouse) whose dialect
/// opens it. The connection string comes from the command or the user's credentials.
/// </summary>
public sealed class ConnectionDefinition
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Null defers to the provider stored with the user's credential.</summary>
    public string? Provider { get; set; }

    /// <summary>Null for a connection the plugin configures; the user id for one a user added.</summary>
    public string? Owner { get; set; }

    /// <summary>Whether the user sees this definition: one the plugin configures, or the user's own.</summary>
    public bool IsVisibleTo(string userId) => Owner is null || Owner == userId;
}
