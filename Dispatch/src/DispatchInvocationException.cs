namespace Dispatch;

/// <summary>
/// Thrown when a dynamic send/request dispatch cannot be invoked because the
/// caller-supplied result type does not match the handler's declared response type
/// (a common authoring mistake when using the <see cref="DynamicHandlerRegistry"/>).
/// </summary>
public sealed class DispatchInvocationException : InvalidOperationException
{
    /// <summary>
    /// Standard exception constructors; the registry uses the message-only form for result-type
    /// mismatches.
    /// </summary>
    public DispatchInvocationException() { }
    public DispatchInvocationException(string message) : base(message) { }
    /// <summary>
    /// Derives from InvalidOperationException, so callers catching that type also catch this
    /// mismatch.
    /// </summary>
    public DispatchInvocationException(string message, Exception innerException) : base(message, innerException) { }
}
