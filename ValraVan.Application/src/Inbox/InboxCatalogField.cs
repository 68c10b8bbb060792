using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Application.Inbox;

/// <summary>
/// One path the DTL extractor could fill, tagged with where it came from.
/// </summary>
/// <param name="Source">Provenance: a wrapper (<c>data</c>), an embedded contract
/// (<c>transferDeclaration</c>), or a <see cref="InboxExtractionSource"/> name.</param>
public sealed record InboxCatalogField(string Source, InboxFieldDescriptor Field)
{
    /// <summary>The bare path, for looking a value up in an extracted envelope.</summary>
    public string Path => Field.Path;
}
