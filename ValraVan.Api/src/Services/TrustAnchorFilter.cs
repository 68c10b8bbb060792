using ValraVan.Plugin.Host.Signing;

namespace ValraVan.Api.Services;

/// <summary>
/// Filters the operator-configured trust anchor set using the persisted revocation snapshot.
/// Revoked keys MUST be dropped from the effective trust set — that is the whole point of
/// a trust anchor backend chain. Extracted as a pure function so the revocation → effective
/// trust-set mapping is unit-testable without a DB or host.
/// </summary>
/// <remarks>
/// Returns the whole-set required flag so callers can fail the host closed when the operator
/// declared a trust-anchor set but every configured key is revoked: an empty result with
/// <c>required=true</c> means "no usable trust anchors", which is distinct from
/// <c>required=false</c> (no backend configured → ephemeral-key dev flow).
/// </remarks>
public static class TrustAnchorFilter
{
    /// <summary>
    /// Apply revocation filtering to an operator-configured trust anchor set.
    /// </summary>
    /// <param name="configured">Keys as declared in appsettings (PluginSigning:TrustAnchorPublicKeyPems).</param>
    /// <param name="revoked">KeyIds present in the persisted revocation snapshot.</param>
    /// <returns>
    /// `required` is true when <paramref name="configured"/> is non-empty (the operator declared
    /// a trust-anchor set, so the host MUST fail closed when all entries are filtered out).
    /// `effective` is the subset of configured keys the host should actually trust.
    /// </returns>
    public static (bool required, List<TrustedPublicKey> effective) Apply(
        IReadOnlyList<TrustedPublicKey> configured,
        IReadOnlySet<string> revoked)
    {
        // Entries with blank PEMs count as not configured, so a list of only blank keys yields
        // required=false, the same as no list at all.
        var nonBlank = configured.Where(k => !string.IsNullOrWhiteSpace(k.PublicKeyPem)).ToList();
        if (nonBlank.Count == 0)
        {
            return (false, new List<TrustedPublicKey>());
        }

        // Revocation matches on KeyId only; a configured key whose KeyId is in the snapshot is
        // dropped even if its PEM differs, and all keys revoked gives (true, empty).
        var filtered = nonBlank.Where(k => !revoked.Contains(k.KeyId)).ToList();
        return (true, filtered);
    }
}
