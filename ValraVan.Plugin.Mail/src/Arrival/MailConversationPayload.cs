using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Mail.Arrival;

/// <summary>Initial-context payload delivered to the conversation agent.</summary>
public sealed record MailConversationPayload
{
    /// <summary>Maximum characters of the latest received mail copied in the conversation.</summary>
    public const int LatestBodyLimit = 20000;

    /// <summary>Stable local conversation identifier.</summary>
    [JsonPropertyName("conversationId")]
    public string ConversationId { get; init; } = string.Empty;

    /// <summary>Conversation subject.</summary>
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = string.Empty;

    /// <summary>ValraVan account that owns the conversation cache.</summary>
    [JsonPropertyName("mailbox")]
    public string? Mailbox { get; init; }

    /// <summary>Sender of the start mail.</summary>
    [JsonPropertyName("startedBy")]
    public string StartedBy { get; init; } = string.Empty;

    /// <summary>Received time of the start mail.</summary>
    [JsonPropertyName("startedAt")]
    public string? StartedAt { get; init; }

    /// <summary>Distinct mail addresses known at creation time.</summary>
    [JsonPropertyName("participants")]
    public IReadOnlyList<string> Participants { get; init; } = [];

    /// <summary>Number of local messages. The creation payload has one message.</summary>
    [JsonPropertyName("messageCount")]
    public int MessageCount { get; init; }

    /// <summary>Whether <see cref="MessageCount"/> is known to be incomplete.</summary>
    [JsonPropertyName("countIsPartial")]
    public bool CountIsPartial { get; init; }

    /// <summary>Most recent sender.</summary>
    [JsonPropertyName("latestFrom")]
    public string LatestFrom { get; init; } = string.Empty;

    /// <summary>Most recent message time.</summary>
    [JsonPropertyName("latestAt")]
    public string? LatestAt { get; init; }

    /// <summary>Latest message preview.</summary>
    [JsonPropertyName("preview")]
    public string? Preview { get; init; }

    /// <summary>
    /// Beginning of the latest received message body, capped at
    /// <see cref="LatestBodyLimit"/> characters.
    /// </summary>
    [JsonPropertyName("latestBody")]
    public string? LatestBody { get; init; }

    /// <summary>Returns a payload body no longer than <see cref="LatestBodyLimit"/>.</summary>
    public static string? BoundLatestBody(string? body) =>
        body is { Length: > LatestBodyLimit } ? body[..LatestBodyLimit] : body;

    /// <summary>Builds the first payload from the triggering mail.</summary>
    public static MailConversationPayload From(MailInboxPayload message) => new()
    {
        ConversationId = message.ConversationId ?? string.Empty,
        Subject = string.IsNullOrWhiteSpace(message.Subject) ? "(no subject)" : message.Subject,
        Mailbox = message.Mailbox,
        StartedBy = string.IsNullOrWhiteSpace(message.FromName) ? message.From : message.FromName,
        StartedAt = message.ReceivedAt,
        Participants = string.IsNullOrWhiteSpace(message.From) ? [] : [message.From],
        MessageCount = 1,
        CountIsPartial = false,
        LatestFrom = string.IsNullOrWhiteSpace(message.FromName) ? message.From : message.FromName,
        LatestAt = message.ReceivedAt,
        Preview = message.Preview,
        LatestBody = BoundLatestBody(message.Body),
    };

    /// <summary>Canonical ValraVan JSON object for the conversation prompt.</summary>
    public string ToJson() => JsonSerializer.Serialize(this);
}
