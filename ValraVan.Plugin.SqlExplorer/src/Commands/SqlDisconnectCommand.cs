using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.SqlExplorer.Commands;

/// <summary>
/// Parsed SQL sys.sql_disconnect command. `Success` reports whether the
/// disconnect took effect.
/// </summary>
public sealed class SqlDisconnectCommand : IPluginCommand
{
    public string PluginName => "sql-explorer";
    public string OperationName => "disconnect";

    /// <summary>
    /// Required alias; the resolver throws if "connection" is missing.
    /// </summary>
    public required string Connection { get; init; }

    public required ScopeContext Context { get; init; }

    /// <summary>
    /// False both before handling and when the disconnect did not take effect.
    /// </summary>
    public bool Success { get; internal set; }
}
