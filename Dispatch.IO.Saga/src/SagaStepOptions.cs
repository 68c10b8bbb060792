namespace Dispatch.IO.Saga;

/// <summary>
/// Per-step overrides applied at registration.
/// </summary>
public sealed class SagaStepOptions
{
    /// <summary>Outcome of an in-doubt step.</summary>
    public SagaInDoubtPolicy InDoubtPolicy { get; set; }
}
