namespace ValraVan.SharedKernel;

/// <summary>The file paths of a repository at one ref, as versioning providers claim manifests from.</summary>
public sealed record RepoTree(IReadOnlyList<string> Paths);
