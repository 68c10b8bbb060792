namespace ValraVan.SharedKernel.Documents;

/// <summary>
/// Names a document by its type (e.g. <c>inbox</c>) and its id within that type.
/// </summary>
public sealed record DocumentRef(string Type, string Id);
