using Dispatch.IO.Saga;

namespace ValraVan.Saga
{
    /// <summary>
    /// The audit events recorded for a handled step: the dispatch attempt, its outcome
    /// (applied or failed), and the outcome of its compensation.
    /// </summary>
    public enum LedgerAuditEvent
    {
        /// <summary>
        /// Applied and Failed are the two outcomes that follow Attempted.
        /// </summary>
        Attempted,
        Applied,
        Failed,
        Compensated,
        CompensationFailed
    }
}
