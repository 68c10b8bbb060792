/*
 * Immutable record with a required nullable Refusal and four optional fields that default to null.
 */
namespace ValraVan.Infrastructure.Federation;

public sealed record JoinOutcome(
    string? Refusal,
    string? Fingerprint = null,
    string? ServerName = null,
    string? RelayBaseUrl = null,
    DateTimeOffset? CredentialExpiresAt = null);
