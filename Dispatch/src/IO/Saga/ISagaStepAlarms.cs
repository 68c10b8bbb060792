namespace Dispatch.IO.Saga;

/// <summary>Arms a wake-up for a suspended saga step that has a resume deadline.</summary>
public interface ISagaStepAlarms
{
    /// <summary>Arranges for the step to be expired once <paramref name="deadline"/> passes.</summary>
    Task ArmAsync(string sagaName, string correlationId, string stepId, DateTimeOffset deadline, CancellationToken ct);
}
