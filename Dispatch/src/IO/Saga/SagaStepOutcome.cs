namespace Dispatch.IO.Saga;

/// <summary>What a step action reported.</summary>
public enum SagaStepOutcome
{
    /// <summary>The invocation succeeded.</summary>
    Completed = 0,
    /// <summary>The invocation awaits an external signal.</summary>
    Suspended,
    /// <summary>The invocation failed.</summary>
    Failed,
}
