namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Selects how <see cref="EfCoreOutboxStore"/> claims pending messages.
/// </summary>
public enum OutboxClaimStrategy
{
    /// <summary>
    /// Pick the claim approach based on the active EF Core database provider. Default.
    /// </summary>
    Auto = 0,

    /// <summary>
    /// Force the SQL Server claim regardless of the detected provider.
    /// </summary>
    SqlServerSkipLocked = 1,

    /// <summary>
    /// Force the PostgreSQL claim regardless of the detected provider.
    /// </summary>
    PostgresSkipLocked = 2,

    /// <summary>
    /// Disable the database-level claim.
    /// </summary>
    ClientSide = 3
}
