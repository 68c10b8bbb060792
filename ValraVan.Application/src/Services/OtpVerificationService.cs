/*
 * Checks a submitted one-time code against a stored challenge. When the store reports the code
 * verified, it issues a signed "otp" consent token carrying the plugin, operation and correlation
 * data the store returned. It also reports whether a caller's email can receive codes, showing a
 * masked address.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Services;

namespace ValraVan.Application.Services;

/// <summary>
/// Verifies an OTP challenge (via <see cref="IOtpChallengeStore"/>) and, on
/// success, mints a consent token for the initiating user.
/// </summary>
public sealed class OtpVerificationService : IOtpVerificationService
{
    private readonly IOtpChallengeStore                    _otpStore;
    private readonly Abstractions.Services.IConsentTokenService _consentTokenService;

    public OtpVerificationService(
        IOtpChallengeStore                    otpStore,
        Abstractions.Services.IConsentTokenService consentTokenService)
    {
        _otpStore            = otpStore;
        _consentTokenService = consentTokenService;
    }

    /// <inheritdoc />
    public async Task<OtpVerificationResult> VerifyAsync(
        string            challengeId,
        string            code,
        string            userId,
        CancellationToken ct)
    {
        // The code is trimmed first, so stray spaces around a pasted code do not cause a mismatch.
        var result = await _otpStore
            .VerifyAsync(challengeId, code.Trim(), ct)
            .ConfigureAwait(false);

        if (!result.Verified)
        {
            // If the store gives no error text, the reply falls back to "Invalid code"; no token
            // is created on this path.
            return new OtpVerificationResult(false, null, result.Error ?? "Invalid code");
        }

        // The correlation id is the store's value unless that is null or empty, in which case the
        // challenge id links the token back to this challenge.
        var token = _consentTokenService.CreateSignedToken(
            type:          "otp",
            userId:        userId,
            pluginName:    result.PluginName,
            operation:     result.Operation,
            correlationId: string.IsNullOrEmpty(result.CorrelationId) ? challengeId : result.CorrelationId);

        return new OtpVerificationResult(true, token, null);
    }

    /// <inheritdoc />
    public OtpStatusInfo GetStatus(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return new OtpStatusInfo(
                false,
                null,
                null,
                "No email claim found. OTP verification requires an email address in your identity token.");
        }

        return new OtpStatusInfo(true, "email", MaskEmail(email), null);
    }

    private static string MaskEmail(string email)
    {
        var atIdx = email.IndexOf('@');
        if (atIdx <= 1)
        {
            return "***@***";
        }

        return $"{email[0]}***@{email[(atIdx + 1)..]}";
    }
}
