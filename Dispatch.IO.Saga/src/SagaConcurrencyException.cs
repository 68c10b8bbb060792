using System;

namespace Dispatch.IO.Saga;

/// <summary>
/// Thrown when two writers raced on the same saga instance and the
/// optimistic-concurrency check rejected the slower one.
/// <para>
/// Transient — the right response is to re-load the instance,
/// re-evaluate, and retry the step.
/// </para>
/// </summary>
public sealed class SagaConcurrencyException : Exception
{
    /// <inheritdoc />
    public SagaConcurrencyException() : base() { }

    /// <inheritdoc />
    public SagaConcurrencyException(string message) : base(message) { }

    /// <inheritdoc />
    public SagaConcurrencyException(string message, Exception innerException)
        : base(message, innerException) { }
}
