/*
 * Source-generated static logging methods for the saga step runner, each taking the logger as its
 * first argument. Levels separate step progress (Debug), conditions worth noticing such as partial
 * compensation coverage, in-doubt steps, failures and timeouts (Warning), and failed compensations
 * or unresolvable actions (Error).
 */
using Microsoft.Extensions.Logging;

namespace Dispatch.IO.Saga;

/// <summary>Log messages of the saga step runner.</summary>
internal static partial class SagaStepLog
{
    /// <summary>
    /// stepIds arrives as one preformatted string rather than a list, so the template needs a
    /// single placeholder for all steps that lack a compensation.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Saga '{CorrelationId}': only {Compensable} of {Total} steps can be compensated (no compensation: {StepIds}).")]
    public static partial void PartialCompensationCoverage(ILogger logger, string correlationId, int compensable, int total, string stepIds);

    /// <summary>
    /// Reported when a step was left in doubt by an interrupted run, so an operator can see which
    /// step's effect may need checking.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Saga '{CorrelationId}' step '{StepId}' is in doubt after an interrupted run.")]
    public static partial void StepInDoubt(ILogger logger, string correlationId, string stepId);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Saga '{CorrelationId}' step '{StepId}' completed.")]
    public static partial void StepCompleted(ILogger logger, string correlationId, string stepId);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Saga '{CorrelationId}' step '{StepId}' suspended.")]
    public static partial void StepSuspended(ILogger logger, string correlationId, string stepId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Saga '{CorrelationId}' step '{StepId}' failed with '{ErrorCode}'.")]
    public static partial void StepFailed(ILogger logger, string correlationId, string stepId, string errorCode);

    /// <summary>
    /// Logged at Error, a level above a failed forward step (StepFailed), for a failure while
    /// undoing a step.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Saga '{CorrelationId}' step '{StepId}' compensation failed with '{ErrorCode}'.")]
    public static partial void CompensationFailed(ILogger logger, string correlationId, string stepId, string errorCode);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Saga '{CorrelationId}' step '{StepId}' compensated.")]
    public static partial void Compensated(ILogger logger, string correlationId, string stepId);

    /// <summary>
    /// This is the condition under which ISagaStepResolver.Resolve returns null for a step's action
    /// reference.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Saga '{CorrelationId}' step '{StepId}': no action is registered for '{ActionRef}'.")]
    public static partial void StepUnresolved(ILogger logger, string correlationId, string stepId, string actionRef);

    /// <summary>
    /// Refers to a suspended step expiring, the case that ISagaStepRunner.ExpireAsync handles.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Saga '{CorrelationId}' step '{StepId}' timed out while suspended.")]
    public static partial void StepTimedOut(ILogger logger, string correlationId, string stepId);
}
