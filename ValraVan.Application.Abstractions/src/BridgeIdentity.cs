using System;
using System.Security.Cryptography;
using System.Text;

namespace ValraVan.Application.Abstractions;

/// <summary>
/// Derives a stable, opaque bridge identity from a client id. When no client id
/// is supplied, the fallback session id is returned unchanged.
///
/// The hash is one-way, so the raw client id linked to a bridge is not exposed
/// through the derived identity.
///
/// Trim + ToLowerInvariant is intentionally minimal: it normalizes case and
/// whitespace so the same identity supplied with trivially different capitalization
/// hashes identically. Normalizing punctuation or other characters would over-widen
/// identity and risk collapsing genuinely distinct principals, so any stronger
/// canonicalization belongs in the caller, before this method.
/// </summary>
public static class BridgeIdentity
{
    public static string Derive(string clientId, string fallbackSessionId)
    {
        // Whitespace-only ids count as absent, and the fallback comes back as given, even if null.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return fallbackSessionId;
        }

        string c = clientId.Trim().ToLowerInvariant();
        // Keeps the first 16 of SHA-256's 32 bytes, giving 32 lowercase hex characters; the id is
        // UTF-8 encoded after trimming.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c)), 0, 16).ToLowerInvariant();
    }
}
