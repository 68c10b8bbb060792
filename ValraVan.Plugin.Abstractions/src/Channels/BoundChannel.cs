namespace ValraVan.Plugin.Abstractions.Channels;

/// <summary>
/// Channel binding detail enriched with the user's own inbound entry, if any.
/// </summary>
public sealed record BoundChannel(
    string ChannelKey,
    string ExternalId,
    bool InboundActive,
    DateTime? InboundExpiresUtc);
