/*
 * Holds one federation peer's fingerprint, label, generation, trust time and optional revocation
 * details as a record.
 */
using Microsoft.EntityFrameworkCore;
using ValraVan.Federation;

namespace ValraVan.Infrastructure.Federation;

public sealed record FederationPeerSummary(string Fingerprint, string Label, int Generation, bool IsTrusted, DateTime TrustedAt, DateTime? RevokedAt, string? RevokedReason);
