namespace Dispatch.IO.Saga;

/// <summary>
/// Thrown from inside a resolved step action when the invocation cannot succeed. The coordinator
/// maps the exception onto <see cref="SagaStepResult.Failed(string, string)"/> with the configured
/// <see cref="ErrorCode"/>.
/// </summary>
/// <remarks>
/// <para>
/// Use this from code that is independent of the action's public contract (for example, when the
/// underlying infra client throws its own exception types). If the action returns a
/// <see cref="SagaStepResult"/>, that takes precedence and this exception type is unnecessary.
/// </para>
/// </remarks>
public sealed class SagaStepFailedException : Exception
{
    /// <summary>Default constructor — uses the framework-defined error code.</summary>
    public SagaStepFailedException() : this("saga.step.faulted", "The saga step failed.")
    {
    }

    /// <summary>Constructor with a custom message but the framework-defined error code.</summary>
    public SagaStepFailedException(string message) : this("saga.step.faulted", message)
    {
    }

    /// <summary>Constructor with a custom message and inner exception.</summary>
    public SagaStepFailedException(string message, Exception innerException) : base(message, innerException)
    {
        // Mirrors the parameterless and message-only constructors, which use the same default
        // code; this one skips the code check because the code is fixed.
        ErrorCode = "saga.step.faulted";
    }

    /// <summary>Constructor with an explicit Dispatch infrastructure error code and a custom message.</summary>
    /// <param name="errorCode">The Dispatch infrastructure code reported to the caller.</param>
    /// <param name="message">The human-readable error message.</param>
    public SagaStepFailedException(string errorCode, string message) : base(message)
    {
        // An explicit code must be non-empty, matching SagaStepResult.Failed.
        ArgumentException.ThrowIfNullOrEmpty(errorCode);
        ErrorCode = errorCode;
    }

    /// <summary>Constructor with an explicit error code, message and inner exception.</summary>
    /// <param name="errorCode">The Dispatch infrastructure code reported to the caller.</param>
    /// <param name="message">The human-readable error message.</param>
    /// <param name="innerException">The exception that caused this one.</param>
    public SagaStepFailedException(string errorCode, string message, Exception innerException) : base(message, innerException)
    {
        ArgumentException.ThrowIfNullOrEmpty(errorCode);
        ErrorCode = errorCode;
    }

    /// <summary>The stable Dispatch infrastructure code reported to the caller.</summary>
    public string ErrorCode { get; }
}
