namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Request body for launching a collective operation from a scheme.</summary>
public record CollectiveOpLaunchRequest(
    string SchemeId,
    string Transition,
    string? TargetPredicate = null,
    double Threshold = 1.0,
    DateTimeOffset? Deadline = null,
    string? Owner = null,
    string? ElectionPredicate = null,
    string? Mode = null,
    string? Policy = null);

/// <summary>Request body for enabling or disabling an automation rule on the platform.</summary>
public record AutomationRulePlatformEnableRequest(string Id, bool Enabled);

/// <summary>Result of enabling or disabling an automation rule on the platform.</summary>
public record AutomationRulePlatformEnableResponse(string Id, bool Enabled);
