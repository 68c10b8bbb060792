namespace Dispatch.IO.Saga;

/// <summary>The saga name a step runner uses for its lock keys and alarms.</summary>
internal static class SagaStepNaming
{
    /// <summary>The registered saga's name for <typeparamref name="TState"/>, else the state type's name.</summary>
    public static string For<TState>(SagaRegistry registry) =>
        registry.FindNameByStateType(typeof(TState)) ?? typeof(TState).FullName ?? typeof(TState).Name;
}
