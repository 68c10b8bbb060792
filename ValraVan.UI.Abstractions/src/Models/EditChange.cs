using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>One field change in a structured-editor push: op "set" carries <see cref="Value"/> (single
/// fields) or <see cref="Values"/> (multi fields); op "clear" drops the field's value.</summary>
public sealed record EditChange
{
    /// <summary>Scope the change applies in.</summary>
    public string? ScopeId { get; init; }

    /// <summary>Field code.</summary>
    public required string Code { get; init; }

    /// <summary>"set" or "clear".</summary>
    public required string Op { get; init; }

    /// <summary>New value of a single-value field; null empties it.</summary>
    public JsonElement? Value { get; init; }

    /// <summary>New value list of a multi-value field.</summary>
    public IReadOnlyList<JsonElement>? Values { get; init; }

    /// <summary>Variant key the change is made under.</summary>
    public required string VariantKey { get; init; }
}
