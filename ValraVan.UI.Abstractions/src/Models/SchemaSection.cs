namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Which schema section a mutation targets. Closed enum mirroring the schema's top-level
/// arrays (classifications / attributes / applicability / assets).
/// </summary>
public enum SchemaSection
{
    /// <summary>
    /// Explicit values pin each section to its top-level schema array across serialization.
    /// </summary>
    Classifications = 0,
    Attributes = 1,
    Applicability = 2,
    Assets = 3
}
