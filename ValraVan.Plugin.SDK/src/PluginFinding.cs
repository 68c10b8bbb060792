namespace ValraVan.Plugin.SDK;

/// <summary>
/// A piece of knowledge a plugin saved to the shared <see cref="IPluginKnowledgeStore"/>
/// (e.g. a named SQL query with its purpose and parameters).
/// </summary>
public sealed class PluginFinding
{
    /// <summary>Id given by the store; set when the finding is read back or edited.</summary>
    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Purpose { get; set; }

    public string? Sql { get; set; }

    public string? Context { get; set; }

    public List<string>? Tags { get; set; }

    /// <summary>What the finding applies to, e.g. the connection a query was written for.</summary>
    public string? Scope { get; set; }

    public List<PluginParam>? Params { get; set; }

    /// <summary>Ids of related findings.</summary>
    public List<string>? Related { get; set; }
}

/// <summary>A parameter a saved finding (such as a query) takes.</summary>
public sealed class PluginParam
{
    public string Name { get; set; } = "";

    public string? Type { get; set; }

    public string? Description { get; set; }
}
