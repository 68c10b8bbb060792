using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// The system-capability catalog: every discrete system operation an authorized agent
/// or operator can invoke, with its honest Intent class. Used by SystemToolActionProvider for URI
/// resolution. Mutating ops are declared Intent=Mutate so the engine's
/// Mutate-not-in-read-only-tool gate consumes them correctly.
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
        new Entry("diagnostics", "health",        ActionIntent.Read),
        new Entry("diagnostics", "resources",     ActionIntent.Read),
        new Entry("diagnostics", "storage",       ActionIntent.Read),
        new Entry("diagnostics", "performance",   ActionIntent.Read),
        // AuditPorts
        new Entry("audit", "recent",              ActionIntent.Read),
        new Entry("audit", "by_actor",            ActionIntent.Read),
        new Entry("audit", "by_resource",         ActionIntent.Read),
        new Entry("audit", "by_action",           ActionIntent.Read),
        // FleetPorts (IAgentFleetService surface)
        new Entry("fleet", "list",                ActionIntent.Read),
        new Entry("fleet", "status",              ActionIntent.Read),
        new Entry("fleet", "register",            ActionIntent.Mutate),
        new Entry("fleet", "unregister",          ActionIntent.Mutate),
        new Entry("fleet", "heartbeat",           ActionIntent.Mutate),
        // SemanticMemoryServices (semantic memory surface)
        new Entry("semantic", "landscape",        ActionIntent.Read),
        new Entry("semantic", "similar",          ActionIntent.Read),
        new Entry("semantic", "explore",          ActionIntent.Read),
        new Entry("semantic", "drill",            ActionIntent.Read),
        new Entry("semantic", "remember",         ActionIntent.Mutate),
        new Entry("semantic", "forget",           ActionIntent.Mutate),
        new Entry("semantic", "aggregate",        ActionIntent.Read),
        new Entry("semantic", "embed_unembedded", ActionIntent.Mutate),
        // GraphPorts: experience graph traversal/mutation
        new Entry("graph", "traverse",            ActionIntent.Read),
        new Entry("graph", "stats",               ActionIntent.Read),
        new Entry("graph", "link",                ActionIntent.Mutate),
        new Entry("graph", "unlink",              ActionIntent.Mutate),
        // ExplorationPorts
        new Entry("exploration", "stage",         ActionIntent.Mutate),
        new Entry("exploration", "join",          ActionIntent.Mutate),
        new Entry("exploration", "cursor_update", ActionIntent.Mutate),
        new Entry("exploration", "decide",        ActionIntent.Mutate),
        new Entry("exploration", "status",        ActionIntent.Read),
        // RaftPorts: coordination-epoch attestation/election/preservation
        new Entry("raft", "heartbeat",            ActionIntent.Mutate),
        new Entry("raft", "elect",                ActionIntent.Mutate),
        new Entry("raft", "quorum",               ActionIntent.Read),
        new Entry("raft", "preserve",             ActionIntent.Mutate),
    ];
}
