namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// One workflow definition: its participants, declared variables, node graph and the node a new
/// case starts on. Stored as JSON, one immutable version per append.
/// </summary>
public sealed record WorkflowDefinition(
    string Key,
    int Version,
    IReadOnlyList<WorkflowParticipant> Participants,
    IReadOnlyList<WorkflowVar> Vars,
    IReadOnlyList<WorkflowNode> Nodes,
    IReadOnlyList<WorkflowTransition> Transitions,
    string InitialNodeId)
{
    /// <summary>The node with this id (ordinal match); throws when the definition has none.</summary>
    public WorkflowNode Node(string id) =>
        Nodes.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.Ordinal))
        ?? throw new InvalidOperationException($"Node '{id}' is not a node of definition '{Key}'.");
}
