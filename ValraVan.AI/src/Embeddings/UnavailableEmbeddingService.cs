namespace ValraVan.AI.Embeddings;

/// <summary>
/// Stands where no embedding model is loaded, so services that take an
/// <see cref="IEmbeddingService"/> still resolve; every embedding call fails with the reason.
/// </summary>
public sealed class UnavailableEmbeddingService(string reason, string modelName, int dimension) : IEmbeddingService
{
    /// <inheritdoc />
    public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException($"No embedding model is loaded: {reason}");

    /// <inheritdoc />
    public Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default)
        => throw new InvalidOperationException($"No embedding model is loaded: {reason}");

    /// <inheritdoc />
    public int GetEmbeddingDimension() => dimension;

    /// <inheritdoc />
    public string GetModelName() => modelName;
}
