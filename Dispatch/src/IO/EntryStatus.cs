namespace Dispatch.IO;

/// <summary>Delivery state of a queued entry; stored as its integer value.</summary>
public enum EntryStatus
{
    /// <summary>Waiting to be claimed.</summary>
    Pending = 0,
    /// <summary>Being delivered.</summary>
    Processing = 1,
    /// <summary>Delivered to every gateway.</summary>
    Dispatched = 2,
    /// <summary>The last attempt failed; retried after its back-off.</summary>
    Failed = 3,
    /// <summary>Given up on; waits for an operator.</summary>
    DeadLetter = 4,
}
