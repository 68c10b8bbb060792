namespace ValraVan.Plugin.Abstractions;

public enum PluginType
{
    Native,
    Scripted,
    Hybrid
}

public enum PluginOperation
{
    List,
    Query,
    ById,
    Upsert,
    Delete,
    Exec,
    Hydrate
}

public enum PluginResultType
{
    Item,
    Collection,
    Cached,
    Async,
    Deleted,
    Error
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
    User
}
