namespace ValraVan.Application.Abstractions.Actions;

/// <summary>
/// Catalog of the actions contributed by all providers, queryable by binding, intent and source.
/// </summary>
public interface IActionCatalog
{
    IReadOnlyList<ActionDescriptor> ListAll();

    IReadOnlyList<ActionDescriptor> Query(
        ActionBinding? binding = null,
        ActionIntent? intent = null,
        string source = null);

    /// <summary>
    /// Returns null when the id is unknown.
    /// </summary>
    ActionDescriptor TryGet(string id);

    /// <summary>
    /// Rebuilds the catalog from its providers, then raises Changed.
    /// </summary>
    void Rebuild();

    event EventHandler Changed;
}
