namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Captures the resolution outcome of one callback effect definition against the runtime
/// catalogue. Unresolved callbacks use <see cref="Orphan"/> as the placeholder.
/// </summary>
public sealed record EffectResolution(
    bool Found,
    EffectDispatch Dispatch)
{
    /// <summary>Placeholder for orphan callbacks.</summary>
    public static readonly EffectResolution Orphan = new(
        Found: false,
        Dispatch: EffectDispatch.PluginOp);

    /// <summary>
    /// Sets Found to true. Orphan also carries PluginOp as its Dispatch, so read Found before
    /// acting on Dispatch.
    /// </summary>
    public static EffectResolution Resolved(EffectDispatch d)
        => new(Found: true, Dispatch: d);
}
