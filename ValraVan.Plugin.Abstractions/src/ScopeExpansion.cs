using System;
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Request to expand, relax, or temporarily override the application's scope.
/// </summary>
public record ScopeExpansionRequest
{
    /// <summary>
    /// Type of scope expansion requested.
    /// </summary>
    public required ExpansionType Type { get; init; }
    
    /// <summary>
    /// Specific IDs to grant access to (null = all).
    /// For KnowledgePacks: Pack codes
    /// For Tools: Tool names
    /// For Workflows: Workflow IDs
    /// </summary>
    public List<string>? SpecificIds { get; init; }
    
    /// <summary>
    /// Justification for the expansion request.
    /// Will be logged in audit trail.
    /// </summary>
    public required string Reason { get; init; }
    
    /// <summary>
    /// Duration of the expansion.
    /// </summary>
    public ExpansionDuration Duration { get; init; }
}

/// <summary>
/// Result of a scope expansion request.
/// </summary>
public record ScopeExpansionResult
{
    /// <summary>
    /// Whether the expansion was granted.
    /// </summary>
    public required bool Granted { get; init; }
    
    /// <summary>
    /// The expanded scope (if granted).
    /// </summary>
    public ScopeExpansion? Expansion { get; init; }
    
    /// <summary>
    /// Why the expansion was denied (if not granted).
    /// </summary>
    public string? DenialReason { get; init; }
}

/// <summary>
/// Audit record for scope expansions.
/// </summary>
public record ScopeExpansionAudit
{
    /// <summary>
    /// Unique audit record ID.
    /// </summary>
    public string AuditId { get; init; } = Guid.NewGuid().ToString();
    
    /// <summary>
    /// The expansion that was granted.
    /// </summary>
    public string ExpansionId { get; init; } = string.Empty;
    
    /// <summary>
    /// User who requested the expansion.
    /// </summary>
    public string UserId { get; init; } = string.Empty;
    
    /// <summary>
    /// Tenant where the expansion was applied.
    /// </summary>
    public string TenantId { get; init; } = string.Empty;
    
    /// <summary>
    /// Type of expansion.
    /// </summary>
    public ExpansionType Type { get; init; }
    
    /// <summary>
    /// Reason provided for the expansion.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
    
    /// <summary>
    /// Action taken (requested, granted, used, expired, etc.).
    /// </summary>
    public string Action { get; init; } = string.Empty;
    
    /// <summary>
    /// When this audit event occurred.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    
    /// <summary>
    /// When the expansion expires (if applicable).
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
}
