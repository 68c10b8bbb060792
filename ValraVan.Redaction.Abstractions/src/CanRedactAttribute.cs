namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Declares that a property may optionally be redacted.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CanRedactAttribute : Attribute
{
    /// <summary>
    /// The category is stored exactly as given, with no validation.
    /// </summary>
    public string Category { get; }

    public CanRedactAttribute(string category) => Category = category;
}
