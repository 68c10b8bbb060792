namespace Dispatch.IO.Saga;

/// <summary>What a run does with a step an earlier run left <see cref="SagaStepStatus.Running"/>.</summary>
public enum SagaInDoubtPolicy
{
    /// <summary>Mark the step in doubt and compensate; the action is never run twice.</summary>
    Fail = 0,
    /// <summary>Invoke the step again (the action must be idempotent).</summary>
    Retry,
}
