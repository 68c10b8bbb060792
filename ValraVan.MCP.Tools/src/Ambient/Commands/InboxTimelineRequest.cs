namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Request to retrieve the timeline for a specific inbox item.
/// </summary>
public record InboxTimelineRequest(string Id, int Limit = 50);
