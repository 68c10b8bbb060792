namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Response containing timeline entries for the requested inbox item.
/// </summary>
public record InboxTimelineResponse(
    IReadOnlyList<InboxTimelineEntry> Entries,
    int Count,
    int Limit);

/// <summary>
/// Represents a single timeline entry.
/// </summary>
public record InboxTimelineEntry(
    string Id,
    string Kind,
    string Title,
    DateTime At,
    string? Preview,
    bool IsActivity,
    bool IsNewSinceSeen);
