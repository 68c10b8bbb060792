using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Abstractions.Validation;

/// <summary>
/// Represents the kinds of validation targets that can be evaluated.
/// </summary>
public enum ValidationTargetKind
{
    /// <summary>
    /// No explicit values are given, so each member's number follows its position; reordering or
    /// inserting members changes values stored as numbers.
    /// </summary>
    ToolInvocation,
    JobDefinition,
    JobInstance,
    UserAction,
    AgentMessage
}

/// <summary>
/// Identifies the entity under validation.
/// </summary>
public sealed record ValidationTarget(
    ValidationTargetKind Kind,
    string Code,
    string? DisplayName = null);

/// <summary>
/// Context variables that are available to validation rules at runtime.
/// </summary>
public sealed record ValidationContextSchema(IReadOnlyDictionary<string, ValidationContextType> Variables);
