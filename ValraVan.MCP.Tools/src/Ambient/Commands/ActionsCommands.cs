namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Filters for the action catalog listing; unknown or null filters match everything.</summary>
public record ActionsListRequest(string? Binding = null, string? Intent = null, string? Source = null);

/// <summary>One catalog action, with its enums rendered as names.</summary>
public record ActionSummary(
    string Id,
    string Binding,
    string Intent,
    bool Destructive,
    string CostClass,
    IReadOnlyList<string> Notifies,
    string? Title);

/// <summary>The actions matching an <see cref="ActionsListRequest"/>.</summary>
public record ActionsListResponse(IReadOnlyList<ActionSummary> Actions);
