namespace ValraVan.Redaction.Abstractions;

/// <summary>
/// Declares that a property always contains sensitive data that must be redacted.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MustRedactAttribute : Attribute
{
    /// <summary>
    /// The category is stored exactly as given; nothing here checks it or rejects null.
    /// </summary>
    public string Category { get; }

    public MustRedactAttribute(string category) => Category = category;
}
