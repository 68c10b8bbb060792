namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// Read-only, string-valued secret lookup used while configuration is built (before a DI
/// container exists). A missing secret throws rather than returning null.
/// </summary>
public interface ISecretResolver
{
    Task<string> ResolveAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Drops any cached value for <paramref name="path"/>.</summary>
    void InvalidateKey(string path);

    /// <summary>Drops every cached value.</summary>
    void InvalidateAll();
}
