namespace Dispatch.IO.Saga;

/// <summary>A scheduled message for one saga instance, delivered when <see cref="DueAt"/> has passed.</summary>
public sealed record SagaTimeout
{
    /// <summary>Stable id of the scheduled timeout.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Name of the saga the timeout belongs to.</summary>
    public required string SagaName { get; init; }

    /// <summary>Correlation id of the instance the timeout is delivered to.</summary>
    public required string CorrelationId { get; init; }

    /// <summary>When the timeout falls due (UTC).</summary>
    public required DateTimeOffset DueAt { get; init; }

    /// <summary>The CLR type of <see cref="Message"/> used for routing.</summary>
    public required Type MessageType { get; init; }

    /// <summary>The message delivered when the timeout fires.</summary>
    public required object Message { get; init; }
}
