using System.Collections.Generic;

namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// One party to a cross-org workflow (order-to-cash: "Finance", "CustomerEntry", "Inventory"…).
/// <para>
/// A participant names a principal role and the one entity type that role owns. A node's
/// grants then refer to the participant's <i>entity type</i>, never bare table names. When two
/// participants share one endpoint (a degenerate self-loop) only one is <see cref="Owned"/> —
/// it performs the transitions while its peer merely observes.
/// </para>
/// </summary>
/// <param name="Role">Who plays this part — "Finance" or "CustomerEntry", not a table name.</param>
/// <param name="EntityType">The entity type this participant owns — "invoice", "customer"…</param>
/// <param name="Owned"><c>true</c> for the acting endpoint, <c>false</c> for the merely-observing one.</param>
public sealed record WorkflowParticipant(string Role, string EntityType, bool Owned);

/// <summary>
/// A declared workflow variable — named, typed, and (optionally) defaulted (<i>G3</i>).
/// <para>
/// Typed, never bare <c>Dictionary&lt;string, object?&gt;</c>. Resolvable through the
/// <i>outer-scope chain</i>: a gateway frame's <see cref="ScopeFrame"/> must declare any
/// variable it writes that is not already bound outside it, so the compile rejects a write
/// that would otherwise shadow silently.
/// </para>
/// </summary>
public sealed record WorkflowVar(string Name, string Type, string? Default = null);

/// <summary>
/// A per-node field grant — <b>which</b> field of an entity a participant may touch, and
/// whether it may edit it (<i>G7</i>). Unioned with the entity's persisted role grants at
/// evaluation; the tighter of the two wins (a union of allows, never an elevation).
/// </summary>
/// <param name="Field">The entity field this grant covers ("IsPosted", "Amount"…).</param>
/// <param name="Editable"><c>true</c> to allow a data-entry slot on this field, <c>false</c> for read-only.</param>
public sealed record WorkflowFieldGrant(string Field, bool Editable);

/// <summary>
/// A branch point, either end (<i>G4</i>) — exclusive or parallel fork-join.
/// <para>
/// One type serves both ends, distinguished by <see cref="NodeKind"/> on the node that
/// carries it: a <see cref="GatewayType.Fork"/> is the Split that spawns child lanes and
/// holds its own token in the waiting state until its matching join runs; a
/// <see cref="GatewayType.Join"/> merges those child lanes. <b>Pairing is explicit</b> —
/// <see cref="PairId"/> names the join that closes this fork, so a nested fork resolves its
/// own join rather than the compiler guessing nearest-textual-match.
/// </para>
/// </summary>
/// <param name="Type">Which kind of branch this is — exclusive or fork/join.</param>
/// <param name="JoinPolicy">How a join combines its inbound tokens. Require-all by default: every branch token must arrive to advance. Ignored on a fork.</param>
/// <param name="Threshold">The cut-off <see cref="JoinPolicy.Quorum"/> and <see cref="JoinPolicy.HigherOf"/> consult. Ignored elsewhere.</param>
/// <param name="CancelPolicy">What to do to still-in-flight sibling branches once a join's policy is satisfied. Ignored on a fork.</param>
/// <param name="PairId">The join node id that closes a fork's parallel region. Null on a join and on an exclusive gateway.</param>
public sealed record WorkflowGateway(
    GatewayType Type,
    JoinPolicy? JoinPolicy = null,
    int? Threshold = null,
    CancelPolicy? CancelPolicy = null,
    string? PairId = null);

/// <summary>
/// A node in the workflow graph — a state, or (when <see cref="Kind"/> is gateway) a
/// branch point.
/// <para>
/// A node with a non-null <see cref="MapsToStatus"/> maps to a domain status (created /
/// verified / posted…). A node with a null <see cref="MapsToStatus"/> is an internal
/// processing step — a branch point (<see cref="NodeKind.Gateway"/>) or a bare decision —
/// that writes no field of the granted entity.
/// </para>
/// </summary>
/// <param name="Id">This node's id, unique within its definition ("Posted", "XorSplit", "JoinAll"…).</param>
/// <param name="MapsToStatus">The domain status this node corresponds to ("Created", "Verified", "Posted"…). Null for an internal processing node — a gateway or a bare decision — that writes no field of the granted entity.</param>
/// <param name="Grants">Which fields of which entity each participant may touch while control rests here (<i>G7</i>). A data-entry slot on a non-editable field is a compile error.</param>
/// <param name="Terminal">True if reaching this node ends the instance. Separate from whether the status is terminal, which <see cref="NodeKind"/>-independent rules decide, so a workflow terminating on the exceptional path is not misflagged.</param>
/// <param name="Kind">Whether this node is an ordinary state or a gateway. Defaults to <see cref="NodeKind.State"/>.</param>
/// <param name="Gateway">The branch-point configuration — present exactly when <see cref="Kind"/> is gateway, else null.</param>
public sealed record WorkflowNode(
    string Id,
    string? MapsToStatus,
    IReadOnlyList<WorkflowFieldGrant> Grants,
    bool Terminal,
    NodeKind Kind = NodeKind.State,
    WorkflowGateway? Gateway = null)
{
    /// <summary>True when this is a branch point rather than an ordinary state.</summary>
    public bool IsGateway => Kind == NodeKind.Gateway;
}
