namespace ValraVan.Plugin.SqlExplorer;

/// <summary>
/// Names shared by the SQL explorer's commands, handlers and plugin.
/// </summary>
public static class SqlOperations
{
    /// <summary>The key the plugin is registered and routed under.</summary>
    public const string PluginName = "sql-explorer";
}
