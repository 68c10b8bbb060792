using System.Linq;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

public static class LifecycleSchemeToWorkflowDefinition
{
    /// <summary>
    /// Throws if the scheme is null.
    /// </summary>
    public static WorkflowDefinition Convert(LifecycleScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(scheme);

        // Each state id is used as both the node id and its name.
        var nodes = scheme.States.Select(s => new WorkflowNode(
            Id: s.Id,
            s.Id,
            Grants: s.Grants.Select(g => new WorkflowFieldGrant(g.Field, g.Editable)).ToList(),
            IsTerminal: s.IsTerminal)).ToList();

        var transitions = scheme.Transitions.Select(t => new WorkflowTransition(
            Id: t.Id,
            Name: t.Name,
            From: t.FromStateId,
            To: t.ToStateId,
            Condition: t.Condition,
            Effects: MapEffects(t))).ToList();

        // The entity type serves as both the id and the name of the single required participant.
        var participant = new WorkflowParticipant(scheme.EntityType, scheme.EntityType, Required: true);
        return new WorkflowDefinition(
            Id: scheme.SchemeId,
            Version: scheme.Version,
            Participants: [participant],
            Vars: [],
            Nodes: nodes,
            Transitions: transitions,
            InitialNode: scheme.InitialStateId);
    }

    private static List<WorkflowEffect> MapEffects(LifecycleTransition t)
    {
        var effects = t.Effects.Select(MapEffect).ToList();
        // The status step is appended after the authored effects, so it runs last and records the
        // new status only once they have run; its id is derived from the transition id, e.g.
        // "approve" gives "approve:__status".
        effects.Add(new WorkflowEffect(
            Id: $"{t.Id}:__status",
            Kind: WorkflowEffectKind.SetStatus,
            Plugin: "",
            Operation: "",
            Params: new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["status"] = t.ToStateId
            },
            ActionId: "core:__status"));
        return effects;
    }

    private static WorkflowEffect MapEffect(EffectStep e)
    {
        // Any effect kind not listed here is treated as an action.
        var kind = e.Kind switch
        {
            EffectKind.Action => WorkflowEffectKind.Action,
            EffectKind.Condition => WorkflowEffectKind.Condition,
            EffectKind.ExitModule => WorkflowEffectKind.ExitModule,
            _ => WorkflowEffectKind.Action
        };

        return new WorkflowEffect(
            Id: e.Id,
            Kind: kind,
            Plugin: e.PluginName,
            Operation: e.OperationName,
            Params: e.Parameters,
            CompensationOperation: e.CompensationOperationName,
            OrphanPolicy: e.OrphanPolicy == OrphanPolicy.Compensate
                ? WorkflowOrphanPolicy.Compensate
                : WorkflowOrphanPolicy.Fail,
            ActionId: e.ActionId,
            ContinueOnFailure: e.ContinueOnFailure);
    }
}
