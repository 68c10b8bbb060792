/*
 * Records for a one-time-code challenge, holding a hash of the code with its owner, expiry and
 * attempt limit, and for the outcome of verifying one.
 */
namespace ValraVan.Application.Abstractions;

public record OtpChallenge
{
    public required string ChallengeId { get; init; }
    public required string CodeHash { get; init; }
    public required string UserId { get; init; }
    public required string TenantId { get; init; }
    public required string CorrelationId { get; init; }
    public required DateTime ExpiresAt { get; init; }
    /// <summary>
    /// Defaults to three attempts when an initializer omits it.
    /// </summary>
    public int MaxAttempts { get; init; } = 3;

    public string PluginName { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
}

public record OtpVerifyResult(
    bool Verified,
    string Error,
    string PluginName = "",
    string Operation = "",
    string CorrelationId = "");
