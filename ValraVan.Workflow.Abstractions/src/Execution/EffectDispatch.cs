namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>The effect kinds an <see cref="IEffectDispatcher"/> can realize —
/// the outcome-layer subset of <see cref="WorkflowEffectKind"/>: what
/// "execute plugin op X" normalizes to (item 3). StatusProjection is inert
/// and never reaches a dispatcher.</summary>
public enum EffectDispatch
{
    /// <summary>
    /// Must stay a subset of WorkflowEffectKind; Subprocess, StatusProjection and Fail are handled
    /// by the engine, not a dispatcher.
    /// </summary>
    PluginOp,
    Webhook,
    SetField
}
