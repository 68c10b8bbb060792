namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// Structured input a transition asks for: its declared fields, and which entities the form applies to.
/// </summary>
public sealed record LifecycleForm(IReadOnlyList<FormField> Fields)
{
    /// <summary>Which entity types the form applies to; every entity by default.</summary>
    public AppliesTo AppliesTo { get; init; } = AppliesTo.Universal;
}

/// <summary>
/// One field of a <see cref="LifecycleForm"/>: its name, value type, whether it must be supplied, and the
/// allowed values of an <see cref="FormFieldType.Enum"/> field.
/// </summary>
public sealed record FormField(
    string Name,
    FormFieldType Type,
    bool Required = false,
    IReadOnlyList<string>? Options = null);
