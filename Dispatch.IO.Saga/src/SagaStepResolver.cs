namespace Dispatch.IO.Saga;

/// <summary>
/// A <see cref="ISagaStepResolver{TContext}"/> backed by a fixed dictionary of action references.
/// Built via the <see cref="SagaStepResolverBuilder{TContext}"/> fluent builder.
/// </summary>
/// <remarks>
/// The host constructs a <see cref="DelegateSagaStepResolver{TContext}"/> once (typically at startup)
/// and registers it. The dictionary is effectively immutable at resolve time.
/// </remarks>
public sealed class DelegateSagaStepResolver<TContext> : ISagaStepResolver<TContext>
{
    /// <summary>
    /// The builder passes a private copy here, so later builder calls do not change a built
    /// resolver.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ISagaStepAction<TContext>> _actions;

    /// <summary>Default constructor — wraps an explicit action map.</summary>
    public DelegateSagaStepResolver(IReadOnlyDictionary<string, ISagaStepAction<TContext>> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        _actions = actions;
    }

    /// <inheritdoc />
    public ISagaStepAction<TContext>? Resolve(string actionRef)
    {
        ArgumentException.ThrowIfNullOrEmpty(actionRef);
        // An unknown reference yields null rather than throwing; the caller decides how to report
        // it.
        return _actions.TryGetValue(actionRef, out var action) ? action : null;
    }
}

/// <summary>Fluent builder for <see cref="DelegateSagaStepResolver{TContext}"/>.</summary>
public sealed class SagaStepResolverBuilder<TContext>
{
    private readonly Dictionary<string, ISagaStepAction<TContext>> _actions = new(StringComparer.Ordinal);

    /// <summary>Registers an action by reference using a delegate.</summary>
    public SagaStepResolverBuilder<TContext> Add(
        string actionRef,
        Func<SagaStepInvocation<TContext>, CancellationToken, Task<SagaStepResult>> action)
    {
        ArgumentException.ThrowIfNullOrEmpty(actionRef);
        ArgumentNullException.ThrowIfNull(action);

        // Duplicate references are rejected rather than overwritten, with ordinal case-sensitive
        // matching.
        if (!_actions.TryAdd(actionRef, new DelegateAction(action)))
            throw new InvalidOperationException($"A saga step action named '{actionRef}' is already declared.");

        return this;
    }

    /// <summary>Registers an action whose delegate just signals success or throws — convenient for tests.</summary>
    public SagaStepResolverBuilder<TContext> Add(
        string actionRef,
        Func<SagaStepInvocation<TContext>, CancellationToken, Task> action)
    {
        // The action is checked here; actionRef is checked by the overload this delegates to.
        ArgumentNullException.ThrowIfNull(action);
        // A thrown exception propagates out of the wrapper unchanged; only normal completion
        // becomes Completed.
        return Add(actionRef, async (inv, ct) =>
        {
            await action(inv, ct).ConfigureAwait(false);
            return SagaStepResult.Completed();
        });
    }

    /// <summary>Builds the resolver.</summary>
    public DelegateSagaStepResolver<TContext> Build() =>
        new(new Dictionary<string, ISagaStepAction<TContext>>(_actions, StringComparer.Ordinal));

    private sealed class DelegateAction : ISagaStepAction<TContext>
    {
        private readonly Func<SagaStepInvocation<TContext>, CancellationToken, Task<SagaStepResult>> _action;
        public DelegateAction(Func<SagaStepInvocation<TContext>, CancellationToken, Task<SagaStepResult>> action) => _action = action;
        public Task<SagaStepResult> InvokeAsync(SagaStepInvocation<TContext> invocation, CancellationToken ct) =>
            _action(invocation, ct);
    }
}
