namespace ValraVan.Configuration.Redis
{
    /// <summary>
    /// Configuration options for Redis distributed locking
    /// </summary>
    public class RedisLockOptions : RedisConnectionOptions
    {
        /// <summary>
        /// Lock key prefix
        /// </summary>
        public string KeyPrefix { get; set; } = "ValraVan";

        /// <summary>
        /// Delay between retries when acquiring a lock (milliseconds)
        /// </summary>
        public int RetryDelayMs { get; set; } = 50;

        /// <summary>
        /// Locks live in database 2 by default, apart from other data on the same server.
        /// </summary>
        public RedisLockOptions()
        {
            // Default to a separate database for locks
            Database = 2;
        }

        /// <summary>
        /// Validate the configuration
        /// </summary>
        public void Validate()
        {
            // Zero is allowed and means retries come back to back with no delay.
            ValidateConnection();
            if (RetryDelayMs < 0)
                throw new ArgumentException("RetryDelayMs must be non-negative.", nameof(RetryDelayMs));
        }
    }
}
