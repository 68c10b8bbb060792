using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// The system-capability catalog: every discrete system operation an authorized agent
/// or operator can invoke, with its honest Intent class. Used by SystemToolActionProvider for URI
/// resolution. Mutating ops are declared Intent=Command so the engine's
/// Command-not-in-read-only-tool gate consumes them correctly.
/// </summary>
public static class SystemToolCatalog
{
    /// <summary>A catalogued system operation with its honest action semantics.</summary>
    public sealed record Entry(string Tool, string Op, ActionIntent Intent);


    /// <summary>
    /// All catalogued ops. Keyed as <c>"sys:"+Tool+":"+Op</c>
    /// (e.g. <c>sys:fleet:list</c>).
    /// </summary>
    public static readonly IReadOnlyList<Entry> Entries =
    [
        // DiagnosticsPorts: read-only system/agent status surface
        new Entry("diagnostics", "health",        ActionIntent.Query),
        new Entry("diagnostics", "resources",     ActionIntent.Query),
        new Entry("diagnostics", "storage",       ActionIntent.Query),
        new Entry("diagnostics", "performance",   ActionIntent.Query),
        // AuditPorts
        new Entry("audit", "recent",              ActionIntent.Query),
        new Entry("audit", "by_actor",            ActionIntent.Query),
        new Entry("audit", "by_resource",         ActionIntent.Query),
        new Entry("audit", "by_action",           ActionIntent.Query),
        // FleetPorts (IAgentFleetService surface)
        new Entry("fleet", "list",                ActionIntent.Query),
        new Entry("fleet", "status",              ActionIntent.Query),
        new Entry("fleet", "register",            ActionIntent.Command),
        new Entry("fleet", "unregister",          ActionIntent.Command),
        new Entry("fleet", "heartbeat",           ActionIntent.Command),
        // SemanticMemoryServices (semantic memory surface)
        new Entry("semantic", "landscape",        ActionIntent.Query),
        new Entry("semantic", "similar",          ActionIntent.Query),
        new Entry("semantic", "explore",          ActionIntent.Query),
        new Entry("semantic", "drill",            ActionIntent.Query),
        new Entry("semantic", "remember",         ActionIntent.Command),
        new Entry("semantic", "forget",           ActionIntent.Command),
        new Entry("semantic", "aggregate",        ActionIntent.Query),
        new Entry("semantic", "embed_unembedded", ActionIntent.Command),
        // GraphPorts: experience graph traversal/mutation
        new Entry("graph", "traverse",            ActionIntent.Query),
        new Entry("graph", "stats",               ActionIntent.Query),
        new Entry("graph", "link",                ActionIntent.Command),
        new Entry("graph", "unlink",              ActionIntent.Command),
        // ExplorationPorts
        new Entry("exploration", "stage",         ActionIntent.Command),
        new Entry("exploration", "join",          ActionIntent.Command),
        new Entry("exploration", "cursor_update", ActionIntent.Command),
        new Entry("exploration", "decide",        ActionIntent.Command),
        new Entry("exploration", "status",        ActionIntent.Query),
        // RaftPorts: coordination-epoch attestation/election/preservation
        new Entry("raft", "heartbeat",            ActionIntent.Command),
        new Entry("raft", "elect",                ActionIntent.Command),
        new Entry("raft", "quorum",               ActionIntent.Query),
        new Entry("raft", "preserve",             ActionIntent.Command),
    ];
}
