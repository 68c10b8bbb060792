namespace Dispatch.IO.Saga;

/// <summary>Host-owned lookup of step actions by their opaque action reference.</summary>
public interface ISagaStepResolver<TContext>
{
    /// <summary>The action for <paramref name="actionRef"/>, or <c>null</c> when this resolver has none.</summary>
    ISagaStepAction<TContext>? Resolve(string actionRef);
}
