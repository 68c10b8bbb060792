namespace Dispatch.IO.Saga.EfCore;

/// <summary>
/// One saga instance row — the durable home of a saga's state between messages.
/// </summary>
/// <remarks>
/// The state is a JSON blob in <see cref="Data"/>; the version and completion flag are
/// kept as separate columns for the guarded write and for queries.
/// </remarks>
public sealed class SagaInstanceEntity
{
    /// <summary>Gets or sets the saga type's full name — the store contract's per-type partition key.</summary>
    public string SagaType { get; set; } = string.Empty;

    /// <summary>Gets or sets the instance's durable correlation value (the CorrelationId header).</summary>
    public string CorrelationId { get; set; } = string.Empty;

    /// <summary>Gets or sets the optimistic-concurrency version (also a column, for the guarded write).</summary>
    public int Version { get; set; }

    /// <summary>Gets or sets whether the instance has completed (kept as a queryable column).</summary>
    public bool IsComplete { get; set; }

    /// <summary>Gets or sets the JSON-serialized saga state.</summary>
    public byte[] Data { get; set; } = [];

    /// <summary>Gets or sets when the instance was first written.</summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Gets or sets when the instance was last written.</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// One durable Saga timeout row. The stable scheduled id is the primary key; the claim
/// is the single-key delete — the commit that removes the row succeeds for exactly
/// one claimer, so no advisory lock is needed.
/// </summary>
public sealed class SagaTimeoutEntity
{
    /// <summary>Gets or sets the stable scheduled id (the store's dedupe identity; the primary key).</summary>
    public Guid Id { get; set; }

    /// <summary>Gets or sets the owning saga's type name.</summary>
    public string SagaName { get; set; } = string.Empty;

    /// <summary>Gets or sets the owning saga instance's correlation value.</summary>
    public string CorrelationId { get; set; } = string.Empty;

    /// <summary>Gets or sets the due time (UTC instant).</summary>
    public DateTimeOffset DueAt { get; set; }

    /// <summary>Gets or sets the timeout message's assembly-qualified CLR type name.</summary>
    public string MessageType { get; set; } = string.Empty;

    /// <summary>Gets or sets the JSON-serialized timeout message.</summary>
    public byte[] Message { get; set; } = [];
}

/// <summary>
/// One durable Saga tombstone row: the composite <c>(SagaName, CorrelationId)</c> key is the
/// tombstone identity. The expiry is an explicit instant, so retention is exact rather than
/// subject to a table TTL's delay.
/// </summary>
public sealed class SagaTombstoneEntity
{
    /// <summary>Gets or sets the owning saga's type name.</summary>
    public string SagaName { get; set; } = string.Empty;

    /// <summary>Gets or sets the owning saga instance's correlation value.</summary>
    public string CorrelationId { get; set; } = string.Empty;

    /// <summary>Gets or sets the expiry instant (UTC); the row is inert at or after it.</summary>
    public DateTimeOffset ExpiresAt { get; set; }
}
