namespace ValraVan.Storage.Abstractions
{
    /// <summary>
    /// Exception thrown when a transaction fails.
    /// </summary>
    public class TransactionException : InfrastructureException
    {
        /// <summary>
        /// Message-only constructors leave TransactionId and Phase null.
        /// </summary>
        public TransactionException(string message) : base(message) { }

        /// <summary>
        /// The message embeds the id and the phase's string form; only this overload and the next
        /// one set TransactionId and Phase.
        /// </summary>
        public TransactionException(string transactionId, TransactionPhase phase)
            : base($"Transaction '{transactionId}' failed during {phase} phase.")
        {
            TransactionId = transactionId;
            Phase = phase;
        }

        public TransactionException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Keeps the cause as InnerException while filling the same properties.
        /// </summary>
        public TransactionException(string transactionId, TransactionPhase phase, Exception innerException)
            : base($"Transaction '{transactionId}' failed during {phase} phase.", innerException)
        {
            TransactionId = transactionId;
            Phase = phase;
        }

        /// <summary>
        /// Gets the ID of the transaction that failed.
        /// </summary>
        public string? TransactionId { get; }

        /// <summary>
        /// Gets the phase of the transaction that failed.
        /// </summary>
        public TransactionPhase? Phase { get; }
    }
}
