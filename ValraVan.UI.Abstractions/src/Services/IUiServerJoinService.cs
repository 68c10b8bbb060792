namespace ValraVan.UI.Abstractions.Services;

/// <summary>Connection state with a plugin server, derived from its last persisted heartbeat health.</summary>
public enum UiConnectionHealthStatus
{
    /// <summary>
    /// Zero is the default, so an unset status reads as Unknown rather than Healthy.
    /// </summary>
    Unknown = 0,
    Healthy = 1,
    Unhealthy = 2,
    /// <summary>The server is reachable but has no health endpoint (successful reach is the signal).</summary>
    Unsupported = 3,
}

/// <summary>This process's connection to a plugin server plus derived health (no tenant identity here).</summary>
public record UiServerConnection(
    bool IsConnected,
    string? ServerUrl,
    DateTime? LastConnected,
    string? ServerName,
    UiConnectionHealthStatus HealthStatus = UiConnectionHealthStatus.Unknown,
    string? HealthDetail = null,
    DateTime? LastHealthProbeUtc = null,
    string? Fingerprint = null,
    string? RelayBaseUrl = null,
    DateTime CredentialExpiresAt = default,
    string? AccountName = null,
    string? AccountEmail = null,
    string? AccountId = null);

/// <summary>Outcome of a join attempt; on success the pairing/credentials are already persisted.</summary>
public record UiJoinResult(
    bool Success,
    string? Error = null,
    string? ServerName = null,
    string? PluginKey = null,
    string? TenantId = null)
{
    /// <summary>Why the join was refused; null on success.</summary>
    public string? Refusal => Success ? null : Error ?? "The server refused the join.";

    /// <summary>The connection the join established; set on success.</summary>
    public UiServerConnection? Connection { get; init; }
}

/// <summary>
/// Pairs this tenant with a plugin server, persists the pairing and credential, and probes
/// server health. The join code is a one-shot claim token, never stored.
/// </summary>
public interface IUiServerJoinService
{
    /// <summary>Whether join/disconnect can be performed (false when the host has no server-pairing seam).</summary>
    bool IsAvailable { get; }
    /// <summary>
    /// The connection is per process and carries no tenant identity; health comes from the last
    /// persisted heartbeat.
    /// </summary>
    Task<UiServerConnection?> GetConnectionAsync(CancellationToken ct = default);
    /// <summary>
    /// The join code is consumed once and never persisted; on success the pairing and credential
    /// are already saved before this returns.
    /// </summary>
    Task<UiJoinResult> JoinAsync(string serverUrl, string joinCode, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
}
