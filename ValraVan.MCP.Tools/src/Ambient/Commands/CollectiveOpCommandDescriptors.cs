namespace ValraVan.MCP.Infrastructure;

/// <summary>MCP name and description of the typed collective-op status command.</summary>
public static class CollectiveOpStatusCommandDescriptor
{
    public const string Name = "collective_op.status";
    public const string Description = "Status and goal-tracking metrics of a collective operation.";
}

/// <summary>MCP name and description of the typed collective-op close command.</summary>
public static class CollectiveOpCloseCommandDescriptor
{
    public const string Name = "collective_op.close";
    public const string Description = "Close a collective operation with a reason.";
}

/// <summary>MCP name and description of the typed collective-op re-elect command.</summary>
public static class CollectiveOpReElectCommandDescriptor
{
    public const string Name = "collective_op.reelect";
    public const string Description = "Re-run the election of a standing collective operation.";
}
