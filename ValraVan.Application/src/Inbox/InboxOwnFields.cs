using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Application.Inbox;

/// <summary>
/// The inbox envelope's own filterable fields. Triage state is owned by the inbox, not by a
/// plugin — whoever owns mutable state owns its filters — so this lives beside
/// the inbox use cases, not in ValraVan.Plugin.Gmail.
///
/// Choice values are advisory: the view shows them as suggestions and still accepts any value.
/// </summary>
public sealed class InboxOwnFields : IInboxFieldSource
{
    /// <summary>
    /// Every field descriptor below is published under this source name.
    /// </summary>
    public string Source => "inbox";

    /// <summary>
    /// The array is built once per instance, and every read returns it. Only status and priority
    /// carry suggestion lists. The other Choice fields list no options here.
    /// </summary>
    public IReadOnlyList<InboxFieldDescriptor> Fields { get; } = new[]
    {
        new InboxFieldDescriptor(
            "status", "Status", InboxFieldKind.Choice, [],
            new[] { "pending", "pending_approval", "acknowledged", "reopened", "deferred", "completed", "rejected" }),
        new InboxFieldDescriptor(
            "priority", "Priority", InboxFieldKind.Choice, [],
            new[] { "low", "medium", "high", "urgent", "critical", "highest", "blocker" }),
        new InboxFieldDescriptor("source", "Source", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("content_type", "Content type", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("category", "Category", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("title", "Title", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("summary", "Summary", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("source_url", "Source URL", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("correlation_id", "Thread", InboxFieldKind.Choice, [], []),
        new InboxFieldDescriptor("aggregate_key", "Belongs to", InboxFieldKind.Choice, [], []),
    };
}
