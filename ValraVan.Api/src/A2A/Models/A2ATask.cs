using System.Text.Json.Serialization;

namespace ValraVan.Api.A2A.Models;

/// <summary>An A2A task: the submitted message history and the current status.</summary>
public sealed class A2ATask
{
    public string Id { get; set; } = string.Empty;

    public string? ContextId { get; set; }

    public string Kind { get; set; } = "task";

    public A2ATaskStatus Status { get; set; } = new();

    public List<A2AMessage> History { get; set; } = [];

    /// <summary>When the task reached a terminal state; kept by the orchestrator, not sent on the wire.</summary>
    [JsonIgnore]
    public DateTime? CompletedAt { get; set; }
}

/// <summary>The state of an <see cref="A2ATask"/> and the agent's latest message.</summary>
public sealed class A2ATaskStatus
{
    public A2ATaskState State { get; set; } = A2ATaskState.Submitted;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public A2AMessage? Message { get; set; }
}

/// <summary>Task lifecycle states, written with the protocol's names.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<A2ATaskState>))]
public enum A2ATaskState
{
    [JsonStringEnumMemberName("submitted")] Submitted,
    [JsonStringEnumMemberName("working")] Working,
    [JsonStringEnumMemberName("input-required")] InputRequired,
    [JsonStringEnumMemberName("completed")] Completed,
    [JsonStringEnumMemberName("canceled")] Canceled,
    [JsonStringEnumMemberName("failed")] Failed,
}

/// <summary>A message exchanged on a task, from the "user" or the "agent".</summary>
public sealed class A2AMessage
{
    public string Role { get; set; } = "user";

    public List<A2AMessagePart> Parts { get; set; } = [];
}

/// <summary>One part of an <see cref="A2AMessage"/>; only "text" parts carry <see cref="Text"/>.</summary>
public sealed class A2AMessagePart
{
    public string Type { get; set; } = "text";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; set; }
}
