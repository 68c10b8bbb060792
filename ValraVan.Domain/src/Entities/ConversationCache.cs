using System;
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Entities;

/// <summary>
/// Represents a cached value with TTL management and priority.
/// </summary>
public class ConversationCache : Entity
{
    /// <summary>
    /// Conversation identifier that owns this cache entry.
    /// </summary>
    public string ConversationId { get; private set; } = string.Empty;

    /// <summary>
    /// Agent identifier that created the cache entry.
    /// </summary>
    public string AgentId { get; private set; } = string.Empty;

    /// <summary>
    /// Unique key within the conversation.
    /// </summary>
    public string Key { get; private set; } = string.Empty;

    /// <summary>
    /// Serialized cached value.
    /// </summary>
    public string Value { get; private set; } = string.Empty;

    /// <summary>
    /// Type of data stored (e.g., "context", "decision", "analysis").
    /// </summary>
    public string DataType { get; private set; } = "context";

    /// <summary>
    /// Time to live in seconds.
    /// </summary>
    public int TtlSeconds { get; private set; } = 3600; // 1 hour default

    /// <summary>
    /// Expiration timestamp.
    /// </summary>
    public DateTime ExpiresAt { get; private set; }

    /// <summary>
    /// Priority for retention (higher values are retained longer).
    /// </summary>
    public int Priority { get; private set; }

    /// <summary>
    /// Additional metadata for the cache entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; private set; } = new();

    /// <summary>
    /// Indicates whether the cache entry has expired.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;

    /// <summary>
    /// Number of times this cache entry has been accessed.
    /// </summary>
    public int AccessCount { get; private set; }

    /// <summary>
    /// Timestamp of the most recent access.
    /// </summary>
    public DateTime? LastAccessedAt { get; private set; }

    /// <summary>
    /// Creates a cache entry with the provided values.
    /// </summary>
    /// <param name="conversationId">Conversation identifier that owns this cache entry.</param>
    /// <param name="agentId">Agent identifier requesting the cache entry.</param>
    /// <param name="key">Unique key within the conversation.</param>
    /// <param name="value">Value to store.</param>
    /// <param name="dataType">Type of data stored.</param>
    /// <param name="ttlSeconds">Time to live in seconds.</param>
    /// <param name="priority">Priority for retention.</param>
    /// <returns>A new <see cref="ConversationCache"/> instance.</returns>
    public static ConversationCache Create(
        string conversationId,
        string agentId,
        string key,
        string value,
        string dataType = "context",
        int ttlSeconds = 3600,
        int priority = 0)
    {
        // IsExpired compares with >=, so a ttlSeconds of zero or less yields an entry that is
        // already expired.
        return new ConversationCache
        {
            ConversationId = conversationId,
            AgentId = agentId,
            Key = key,
            Value = value,
            DataType = dataType,
            TtlSeconds = ttlSeconds,
            ExpiresAt = DateTime.UtcNow.AddSeconds(ttlSeconds),
            Priority = priority
        };
    }

    /// <summary>
    /// Records an access and optionally extends the TTL.
    /// </summary>
    /// <param name="extendTtl">True to extend the expiration time.</param>
    public void RecordAccess(bool extendTtl = false)
    {
        AccessCount++;
        LastAccessedAt = DateTime.UtcNow;

        // Without extendTtl a read does not delay expiry, so a heavily read entry still lapses on
        // schedule.
        if (extendTtl)
        {
            // Restarts a full TtlSeconds window from now rather than adding to the time left. With
            // a 3600 TTL, an access at 10:30 gives 11:30, which can be earlier than an expiry
            // pushed out by ExtendExpiration.
            ExpiresAt = DateTime.UtcNow.AddSeconds(TtlSeconds);
        }

        MarkAsUpdated();
    }

    /// <summary>
    /// Updates the cached value and refreshes the expiration.
    /// </summary>
    /// <param name="newValue">New value to store.</param>
    public void UpdateValue(string newValue)
    {
        Value = newValue;
        // Any new value gets a fresh full window, which also discards earlier extensions.
        ExpiresAt = DateTime.UtcNow.AddSeconds(TtlSeconds);
        MarkAsUpdated();
    }

    /// <summary>
    /// Extends the expiration by additional seconds.
    /// </summary>
    /// <param name="additionalSeconds">Additional seconds to add.</param>
    public void ExtendExpiration(int additionalSeconds)
    {
        // Adds to the current ExpiresAt rather than to now, so an entry that expired long ago can
        // stay expired, and a negative value shortens its life. For example, ExpiresAt 10:00 plus
        // 600 gives 10:10 whatever the current time. TtlSeconds is left unchanged.
        ExpiresAt = ExpiresAt.AddSeconds(additionalSeconds);
        MarkAsUpdated();
    }
}
