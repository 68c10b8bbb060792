namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>Stored (JSON) stash of a focus: the items evicted from it.</summary>
public sealed class StashData
{
    public List<StashedItemData>? Items { get; set; }
}

/// <summary>Stored form of one evicted focus item.</summary>
public sealed class StashedItemData
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Tags { get; set; } = "";
    public DateTime EvictedAt { get; set; }
}
