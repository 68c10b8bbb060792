namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>Vector helpers for ranking focus items against a query embedding.</summary>
internal static class VectorMath
{
    /// <summary>
    /// Cosine distance (1 - cosine similarity): 0 for the same direction, 1 for orthogonal, 2 for
    /// opposite. Vectors of different length or with zero norm count as unrelated (1).
    /// </summary>
    public static double CosineDistance(float[] a, float[] b)
    {
        if (a.Length == 0 || a.Length != b.Length)
            return 1.0;

        double dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        if (normA == 0 || normB == 0)
            return 1.0;
        return 1.0 - dot / (Math.Sqrt(normA) * Math.Sqrt(normB));
    }
}
