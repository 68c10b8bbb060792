/*
 * Exceptions for inbox aggregate writes. One reports a lifecycle write that lost an
 * optimistic-concurrency check on the aggregate's LifecycleSequence. The other reports a state
 * transition that InboxAggregate rejects. Both derive from InvalidOperationException, so they are
 * caught as that type too.
 */
namespace ValraVan.Domain.Inbox;

public sealed class InboxAggregateConcurrencyException : InvalidOperationException
{
    public InboxAggregateConcurrencyException(
        string aggregateId,
        string aggregateKey,
        long expectedPreSaveSeq,
        long newSeq)
        : base(
            $"Concurrent lifecycle write on aggregate {aggregateId} (key: {aggregateKey}): " +
            $"expected LifecycleSequence == {expectedPreSaveSeq}, new sequence would be {newSeq}.")
    {
        // The message carries these four values as text, and the properties keep them unformatted.
        AggregateId = aggregateId;
        AggregateKey = aggregateKey;
        ExpectedPreSaveSequence = expectedPreSaveSeq;
        NewSequence = newSeq;
    }

    public string AggregateId { get; }
    public string AggregateKey { get; }
    public long ExpectedPreSaveSequence { get; }
    public long NewSequence { get; }
}

public sealed class InvalidLifecycleTransitionException : InvalidOperationException
{
    /// <summary>
    /// InboxAggregate passes nameof of the rejected method as attempted, for example "Reopen" on a
    /// New item.
    /// </summary>
    public InvalidLifecycleTransitionException(LocalStatus current, string attempted)
        : base($"Cannot perform '{attempted}' on aggregate in state '{current}'.")
    {
    }
}
