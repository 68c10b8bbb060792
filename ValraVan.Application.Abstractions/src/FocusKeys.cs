namespace ValraVan.Application.Abstractions;

/// <summary>
/// Centralised Redis key builder for all Coherence Focus entries.
/// All Focus keys begin with "coherence:focus:" so they can be purged in
/// one operation: KEYS pattern "coherence:focus:*"
/// </summary>
public static class FocusKeys
{
    /// <summary>
    /// Every focus key builder prepends this prefix, so ExtractFocusKey can strip it back off;
    /// changing it orphans existing entries.
    /// </summary>
    public const string Prefix = "coherence:focus:";
    /// <summary>
    /// Global index sits under the prefix with a leading underscore, so a focus key named "_index"
    /// would collide with it.
    /// </summary>
    public const string IndexKey = $"{Prefix}_index";
    /// <summary>
    /// Realtime channels live outside the focus prefix, so a "coherence:focus:*" purge never
    /// touches them.
    /// </summary>
    public const string RealtimeChannelPrefix = "focus:realtime:";
    /// <summary>
    /// Stash entries use their own prefix and are not covered by the focus purge pattern.
    /// </summary>
    public const string StashPrefix = "coherence:stash:";
    public const string GraphCachePrefix = "coherence:graph:";

    /// <summary>
    /// Per-tenant index of open FocusKeys.
    /// </summary>
    public static string TenantIndex(string tenantId) =>
        $"{Prefix}_index:{tenantId}";

    /// <summary>
    /// Per-tenant set of owned FocusKeys.
    /// </summary>
    public static string TenantOwned(string tenantId) =>
        $"{Prefix}_owned:{tenantId}";

    /// <summary>
    /// Per-(tenant, user, channel) pin. The tenant dimension is part of the key.
    /// </summary>
    public static string ChannelPin(string tenantId, string userKey, string channel) =>
        $"{Prefix}_channel-pin:{tenantId}:{userKey}:{channel}";

    // Core focus data
    public static string Focus(string focusKey) => $"{Prefix}{focusKey}";
    /// <summary>
    /// Sub-keys append ":suffix" to the focus key; a focus key containing ":cursors" or similar
    /// would be ambiguous.
    /// </summary>
    public static string Cursors(string focusKey) => $"{Prefix}{focusKey}:cursors";
    public static string Votes(string focusKey) => $"{Prefix}{focusKey}:votes";
    public static string Heartbeat(string focusKey) => $"{Prefix}{focusKey}:heartbeat";

    // Audit log of focus writes.
    public static string Audit(string focusKey) => $"{Prefix}{focusKey}:audit";
    /// <summary>
    /// Like the other sub-keys, these stay under the prefix and are removed by the focus purge.
    /// </summary>
    public static string Memories(string focusKey) => $"{Prefix}{focusKey}:memories";
    public static string Cache(string focusKey) => $"{Prefix}{focusKey}:cache";
    /// <summary>
    /// Nested under the cache key, e.g. "coherence:focus:abc:cache:ttl" for focus "abc".
    /// </summary>
    public static string CacheTtl(string focusKey) => $"{Prefix}{focusKey}:cache:ttl";
    public static string Stash(string focusKey) => $"{StashPrefix}{focusKey}";
    public static string Quorum(string focusKey) => $"{Prefix}{focusKey}:quorum";

    // Inference entry per agent
    public static string Inference(string focusKey, string agentId) => $"{Prefix}{focusKey}:inference:{agentId}";

    /// <summary>
    /// Explicit-run-key form, coherence:focus:&lt;focus&gt;:inference:&lt;agentId&gt;:&lt;runId&gt;.
    /// </summary>
    public static string InferenceRun(string focusKey, string agentId, string runId) =>
        $"{Prefix}{focusKey}:inference:{agentId}:{runId}";
    /// <summary>
    /// Graph cache uses its own prefix, so it survives a focus purge.
    /// </summary>
    public static string GraphCache(string focusKey) => $"{GraphCachePrefix}{focusKey}";
    /// <summary>
    /// One runs entry per (focus, agent); the agent id is the final segment.
    /// </summary>
    public static string Runs(string focusKey, string agentId) => $"{Prefix}{focusKey}:runs:{agentId}";
    /// <summary>
    /// For focus "abc" this yields "focus:realtime:abc".
    /// </summary>
    public static string RealtimeChannel(string focusKey) => $"{RealtimeChannelPrefix}{focusKey}";

    // Extract focus key from a full Redis key (strips the prefix)
    public static string ExtractFocusKey(string redisKey) =>
        redisKey.StartsWith(Prefix, StringComparison.Ordinal)
            ? redisKey[Prefix.Length..]
            : redisKey;
}
