namespace ValraVan.UI.Components.InboxRendering;

/// <summary>Maps raw remote status / priority strings to <see cref="GfChip"/> tones — one place to keep the visual dictionary.</summary>
public static class WorkItemChips
{
    /// <summary>Raw remote status → chip tone.</summary>
    public static string RemoteStatus(string? status) => status?.ToLowerInvariant() switch
    {
        "in progress" or "in review" => "info",
        "completed" or "done" or "closed" or "resolved" => "success",
        "blocked" => "danger",
        "todo" or "triage" or "backlog" => "warn",
        _ => ""
    };

    /// <summary>Raw remote priority → chip tone.</summary>
    public static string Priority(string? priority) => priority?.ToLowerInvariant() switch
    {
        "highest" or "blocker" or "critical" or "urgent" => "danger",
        "high" => "warn",
        "medium" => "info",
        _ => ""
    };
}
