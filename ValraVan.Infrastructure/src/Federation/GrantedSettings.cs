namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// The settings a joining instance is allowed to make of this host — the consent that
/// <see cref="JoinedServerConfigurationProvider" /> applies to whatever the hub hands down.
/// </summary>
/// <remarks>
/// <para>
/// <b>Two kinds of entry, for two kinds of thing a join legitimately needs to set.</b> Most are plain keys the host
/// reads directly — <c>Sync:BaseUrl</c>, <c>Sync:Token</c>, <c>Sync:Origin</c>. Others are whole sections, which
/// carry a trailing <c>:</c> and match what lies under them rather than the key itself.
/// </para>
/// <para>
/// <b>Prefix, not wildcard.</b> A granted section is a subtree, so a member added to it later is covered without a
/// new entry. The length of the remainder is what keeps a prefix from matching the section key itself.
/// </para>
/// <para><b>What is not on either list is refused.</b></para>
/// </remarks>
public static class GrantedSettings
{
    /// <summary>Section prefixes under which a join may set any key lying below them. Held apart from
    /// <see cref="PermittedKeys" /> so the boundary is visible and the method reads as two statements rather than
    /// one long conjunction.</summary>
    public static readonly string[] PermittedPrefixes =
    {
        "Federation:Relay:",
        "Gateway:Hub:",
        "Gateway:SignalRHub:",
        "Webhooks:"
    };

    /// <summary>Exact key paths under which a join may set a plain, registered value.</summary>
    /// <remarks>
    /// <b>What is here and must stay.</b> <c>Sync:BaseUrl</c>, <c>Sync:Token</c> and <c>Sync:Origin</c> are how a
    /// join points this host at someone else's hub — the outbound counterpart of running one.
    /// </remarks>
    public static readonly string[] PermittedKeys =
    {
        // How this host reaches the hub, and the origin it claims.
        "Sync:BaseUrl",
        "Sync:Token",
        "Sync:Origin"
    };

    // Matching is ordinal-ignore-case: a configuration key's case is already irrelevant to the provider's lookup, so
    // the grant must not become the stricter of the two — which would turn "not in the list" into "in the list, but
    // spelt differently".

    /// <summary>Whether <paramref name="key" /> is one a join may set on this host.</summary>
    public static bool IsPermitted(string key)
    {
        // Including the whole section rather than its members: the point of naming a subtree is that a member added to
        // it later arrives already permitted.
        return !string.IsNullOrWhiteSpace(key) && (IsPermittedKey(key) || IsUnderPermittedPrefix(key));
    }

    private static bool IsPermittedKey(string key)
    {
        // Exact match, ignoring case: "sync:token" is permitted, while "Sync:TokenExtra" is not.
        return PermittedKeys.Contains(key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With a granted prefix such as "Webhooks:", the key "Webhooks:Secret" has 15 characters
    /// against the prefix's 9, so it passes. The key "Webhooks:" alone is exactly as long as the
    /// prefix, so it fails. "Webhooks", without the colon, does not start with the prefix at all.
    /// </summary>
    private static bool IsUnderPermittedPrefix(string key)
    {
        // A key not <i>below</i> its prefix — the prefix itself rather than anything under it — is not one of the
        // settings the prefix refers to, and admitting it would let a join set whatever the record binds at the root of
        // that section rather than an option of it.
        return PermittedPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) &&
               key.Length > PermittedPrefixes.First(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                   .Length;
    }
}
