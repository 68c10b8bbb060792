namespace ValraVan.Plugin.Abstractions;

public enum PluginType
{
    Native,
    Scripted,
    Hybrid,
    BuiltIn,
    ApiProvider,
    Service
}

public enum PluginOperation
{
    List,
    Query,
    ById,
    Upsert,
    Delete,
    Exec,
    Hydrate,
    None,
    Read,
    GetById,
    Search,
    Create,
    Update,
    Write,
    Execute,
    ExecuteCommand,
    Custom,
    CustomAction,
    Describe,
    Discover,
    LoadContent,
    Route,
    RunTask
}

public enum PluginResultType
{
    Item,
    Collection,
    Cached,
    Async,
    Deleted,
    Error,
    StreamItems
}

public enum PluginTaskStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// Ordered from widest to narrowest reach.
/// </summary>
public enum Scope
{
    Global,
    Tenant,
    Project,
    User,

    /// <summary>Visible to everyone; the result default when no scope applies.</summary>
    Public,

    /// <summary>Bound to the grid node that runs the plugin (local drivers).</summary>
    GridNode
}
