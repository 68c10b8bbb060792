/*
 * Creates an OTP challenge and returns a string id, verifies a code against that id, or
 * invalidates the challenge.
 */
namespace ValraVan.Application.Abstractions;

public interface IOtpChallengeStore
{
    Task<string> CreateAsync(OtpChallenge challenge, CancellationToken ct = default);
    Task<OtpVerifyResult> VerifyAsync(string challengeId, string code, CancellationToken ct = default);
    Task InvalidateAsync(string challengeId, CancellationToken ct = default);
}
