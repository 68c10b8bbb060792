namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// Database login, either static or leased from a secret engine (then <see cref="LeaseId"/> and
/// <see cref="ExpiresAt"/> are set).
/// </summary>
public sealed class DatabaseCredentials
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public string LeaseId { get; set; } = string.Empty;

    /// <summary>UTC expiry of the lease; null when the credentials do not expire.</summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>Issues database credentials for a named role.</summary>
public interface IDatabaseCredentialProvider
{
    Task<DatabaseCredentials> GetDatabaseCredentialsAsync(string role, CancellationToken cancellationToken = default);
}
