/*
 * Two immutable positional records carry channel binding data, one for a bind request and one for
 * the status.
 */
using System;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Telegram.Commands;

/// <summary>
/// Pairs a bind code with the bot's username and link, and the time the code expires.
/// </summary>
public sealed record ChannelBindRequestResponse(
    string BindCode,
    string BotUsername,
    string BotUrl,
    DateTime ExpiresAt);

/// <summary>
/// Bound and IsConfigured are separate flags, and every other member is nullable.
/// </summary>
public sealed record ChannelStatusResponse(
    bool Bound,
    string? Username,
    long? ChatId,
    DateTime? BoundAt,
    bool IsConfigured,
    DateTime? LastInboundAt);
