using ValraVan.Plugin.Abstractions.Consent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// MCP Elicitation-based OTP provider. In Development mode it auto-approves
/// OTP challenges; elsewhere it denies them, because MCP elicitation is not
/// yet wired.
/// </summary>
public sealed class McpElicitationOtpProvider : IOtpProvider
{
    private readonly ILogger<McpElicitationOtpProvider> _logger;
    private readonly bool _isDevelopment;

    public McpElicitationOtpProvider(
        ILogger<McpElicitationOtpProvider> logger,
        IHostEnvironment? environment = null)
    {
        _logger = logger;
        // A missing environment counts as non-Development, so without an IHostEnvironment every
        // challenge is denied.
        _isDevelopment = environment?.IsDevelopment() == true;
    }

    /// <summary>
    /// In Development mode, auto-approves OTP challenges.
    /// Otherwise the challenge is denied.
    /// </summary>
    public Task<OtpResult> ChallengeAsync(OtpRequest request,
        CancellationToken ct = default)
    {
        // Only Development approves; the token embeds the correlation id and current UTC ticks, so
        // two challenges for one correlation id still get distinct tokens unless they land on the
        // same tick.
        if (_isDevelopment)
        {
            // Development: auto-approve
            _logger.LogWarning(
                "OTP challenge for {Plugin}.{Operation} on {Capability} — auto-approved (Development mode)",
                request.PluginName, request.Operation, request.Capability);

            // Generate a synthetic OTP token
            var token = $"otp:{request.CorrelationId}:{DateTime.UtcNow.Ticks}";
            return Task.FromResult(new OtpResult(Verified: true, ConsentToken: token, Error: null));
        }

        // Outside Development the result is always unauthenticated, so OneShot-level operations
        // only run where an Allow rule applies.
        _logger.LogWarning(
            "OTP challenge for {Plugin}.{Operation} on {Capability} — denied (MCP elicitation not yet wired)",
            request.PluginName, request.Operation, request.Capability);

        return Task.FromResult(new OtpResult(
            Verified: false,
            ConsentToken: null,
            Error: "OTP via MCP elicitation not yet available. Configure Allow rules or run in Development mode."));
    }
}
