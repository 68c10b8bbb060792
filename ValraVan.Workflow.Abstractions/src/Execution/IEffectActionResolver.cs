namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>Resolves an <c>actionId</c> to an executable effect (or <see langword="null"/>).</summary>
public interface IEffectActionResolver
{
    /// <summary>
    /// The result wraps the effect; a missing effect comes back inside it, not as a null return.
    /// </summary>
    EffectResolution Resolve(string actionId);
}
