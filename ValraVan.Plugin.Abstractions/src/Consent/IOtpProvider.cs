/*
 * Contract that runs an Otp challenge for a request and returns its result.
 */
namespace ValraVan.Plugin.Abstractions.Consent;

public interface IOtpProvider
{
    Task<OtpResult> ChallengeAsync(OtpRequest request, CancellationToken ct = default);
}
