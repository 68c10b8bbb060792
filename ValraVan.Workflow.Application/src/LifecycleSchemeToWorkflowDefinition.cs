/*
 * Converts a lifecycle scheme into a workflow definition. Each state becomes a node that keeps its
 * id, field grants and terminal flag. Each transition becomes a workflow transition: its effects
 * are mapped one by one, and then a status-projection effect is appended. The scheme's entity type
 * becomes the one owned participant, and the definition gets no variables.
 */
using System.Linq;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

public static class LifecycleSchemeToWorkflowDefinition
{
    public static WorkflowDefinition Convert(LifecycleScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(scheme);

        // The state id is used both as the node Id and as the second positional argument.
        var nodes = scheme.States.Select(s => new WorkflowNode(
            Id: s.Id,
            s.Id,
            Grants: s.Grants.Select(g => new WorkflowFieldGrant(g.Field, g.Editable)).ToList(),
            Terminal: s.IsTerminal)).ToList();

        var transitions = scheme.Transitions.Select(t => new WorkflowTransition(
            Id: t.Id,
            Name: t.Name,
            FromNodeId: t.FromStateId,
            ToNodeId: t.ToStateId,
            Guard: t.Condition,
            Effects: MapEffects(t))).ToList();

        var participant = new WorkflowParticipant(scheme.EntityType, scheme.EntityType, Owned: true);
        return new WorkflowDefinition(
            Key: scheme.SchemeId,
            Version: scheme.Version,
            Participants: [participant],
            Vars: [],
            Nodes: nodes,
            Transitions: transitions,
            InitialNodeId: scheme.InitialStateId);
    }

    private static List<WorkflowEffect> MapEffects(LifecycleTransition t)
    {
        var effects = t.Effects.Select(MapEffect).ToList();
        // The status projection is appended after the mapped effects, so it is always last in the
        // list. For example, transition "t1" to state "Done" yields Id "t1:__status" with
        // parameter status="Done".
        effects.Add(new WorkflowEffect(
            Id: $"{t.Id}:__status",
            Kind: WorkflowEffectKind.StatusProjection,
            PluginName: "",
            OperationName: "",
            Parameters: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["status"] = t.ToStateId
            },
            ActionId: "core:__status"));
        return effects;
    }

    private static WorkflowEffect MapEffect(EffectStep e)
    {
        // Any kind not listed here falls back to PluginOp rather than throwing.
        var kind = e.Kind switch
        {
            EffectKind.PluginOp => WorkflowEffectKind.PluginOp,
            EffectKind.Webhook => WorkflowEffectKind.Webhook,
            EffectKind.SetField => WorkflowEffectKind.SetField,
            _ => WorkflowEffectKind.PluginOp
        };

        return new WorkflowEffect(
            Id: e.Id,
            Kind: kind,
            PluginName: e.PluginName,
            OperationName: e.OperationName,
            Parameters: e.Parameters,
            CompensationOperationName: e.CompensationOperationName,
            OrphanPolicy: e.OrphanPolicy == OrphanPolicy.Drop
                ? WorkflowOrphanPolicy.Drop
                : WorkflowOrphanPolicy.Block,
            ActionId: e.ActionId,
            ContinueOnFailure: e.ContinueOnFailure);
    }
}
