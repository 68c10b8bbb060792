namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// Verification result returned by <see cref="IConsentOtpService.VerifyAsync"/>.
/// </summary>
public record OtpResult(bool Verified, string? ConsentToken, string? Error);
