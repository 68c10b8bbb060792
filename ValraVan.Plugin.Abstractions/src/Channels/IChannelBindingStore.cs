namespace ValraVan.Plugin.Abstractions.Channels;

/// <summary>
/// Per-channel identity mapping: "this ValraVan user is <c>user-123</c> on MS Teams", or
/// "on Slack channel <c>C04ABCD</c>". Plugins own the channel key strings (e.g.
/// <c>teams.user_id</c>, <c>slack.conversation_id</c>); the platform just stores
/// the (userId, channelKey, externalId) triple.
///
/// <para>Plugins consume it via this interface, never by reaching across
/// plugin DLL boundaries.</para>
/// </summary>
public interface IChannelBindingStore
{
    /// <summary>
    /// The channel-side identity for <paramref name="userId"/> on
    /// <paramref name="channelKey"/>, or null when the user has not bound yet.
    /// </summary>
    Task<string?> GetExternalIdAsync(string userId, string channelKey, CancellationToken ct = default);

    /// <summary>
    /// The ValraVan user that owns <paramref name="externalId"/> on
    /// <paramref name="channelKey"/>, or null for an unknown sender. This is
    /// what an inbound webhook plugin uses to route an unprompted ask
    /// (e.g. a Slack mention) to the real user and token.
    /// </summary>
    Task<string?> GetUserIdAsync(string channelKey, string externalId, CancellationToken ct = default);

    /// <summary>Insert or update the binding. Idempotent.</summary>
    Task SetAsync(string userId, string channelKey, string externalId, CancellationToken ct = default);

    /// <summary>Remove the binding (no-op when row does not exist).</summary>
    Task DeleteAsync(string userId, string channelKey, CancellationToken ct = default);
}
