using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Abstractions.Validation;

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
