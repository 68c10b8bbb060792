/*
 * Verifies an OTP code asynchronously for a challenge and user, and reports OTP status by email
 * synchronously.
 */
namespace ValraVan.Application.Abstractions.Services;

public interface IOtpVerificationService
{
    Task<OtpVerificationResult> VerifyAsync(string challengeId, string code, string userId, CancellationToken ct);
    OtpStatusInfo GetStatus(string email);
}
