namespace ValraVan.Application.Focus;

/// <summary>
/// N-E: greedy clustering of embedded items by cosine similarity — the pure
/// core of default-workspace hygiene, kept free of I/O so it's directly testable.
///
/// Greedy against the running cluster centroid (bounded distortion vs. pairwise
/// single-link, deterministic, and O(n·k) rather than O(n²)): each point joins the most
/// similar existing cluster whose centroid clears the threshold, else it starts its own.
/// Dimension-agnostic — compares with the smaller of the two vectors' lengths, mirroring
/// <c>EventMemoryMigrationService.CosineSimilarity</c>.
/// </summary>
public static class DefaultFocusClusterer
{
    /// <param name="Id">Any caller-stable identifier (a <c>FocusMemoryEntry.Id</c>, in practice).</param>
    /// <param name="Vector">
    /// The embedding. Null or empty means "no embedding available" — such a point is never matched
    /// against any cluster, and is always emitted as a singleton (and never reported as a cluster by
    /// the caller, which filters out anything smaller than its minimum cluster size anyway).
    /// </param>
    public readonly record struct Point(string Id, float[]? Vector);

    /// <returns>
    /// Clusters of <see cref="Point.Id"/>s, each containing at least one id. Every input point
    /// appears in exactly one returned cluster.
    /// </returns>
    public static IReadOnlyList<IReadOnlyList<string>> Cluster(IReadOnlyList<Point> points, double threshold)
    {
        var clusterIds = new List<List<string>>();
        var clusterCentroids = new List<float[]>();

        foreach (var point in points)
        {
            // A point with no embedding becomes its own singleton. Its empty centroid placeholder
            // keeps clusterIds and clusterCentroids aligned by index.
            if (point.Vector is null || point.Vector.Length == 0)
            {
                clusterIds.Add(new List<string> { point.Id });
                clusterCentroids.Add(Array.Empty<float>());
                continue;
            }

            var best = -1;
            // Starting from the threshold means a cluster is chosen only if its similarity is at
            // least the threshold. When two clusters tie, the later one wins because the
            // comparison is >=.
            var bestSim = threshold;
            for (var i = 0; i < clusterCentroids.Count; i++)
            {
                // Singleton clusters without an embedding are never matched.
                if (clusterCentroids[i].Length == 0)
                {
                    continue;
                }

                var sim = Cosine(point.Vector, clusterCentroids[i]);
                if (sim >= bestSim)
                {
                    bestSim = sim;
                    best = i;
                }
            }

            if (best >= 0)
            {
                clusterIds[best].Add(point.Id);
                // The count passed is the member count before this point joined. For example, a
                // centroid of 2.0 over 3 members plus a new value of 6.0 gives (2·3+6)/4 = 3.0.
                clusterCentroids[best] = MergeCentroid(
                    clusterCentroids[best], clusterIds[best].Count - 1, point.Vector);
            }
            else
            {
                clusterIds.Add(new List<string> { point.Id });
                // The vector is cloned so that later centroid merges never write into the caller's
                // array.
                clusterCentroids.Add((float[])point.Vector.Clone());
            }
        }

        return clusterIds;
    }

    /// <summary>Running average of <paramref name="centroid"/> (over <paramref name="count"/>
    /// existing members) with one new <paramref name="add"/>ed vector.</summary>
    private static float[] MergeCentroid(float[] centroid, int count, float[] add)
    {
        // Vectors of different lengths shrink the centroid to the shorter length, so a cluster's
        // dimensionality can only go down.
        var len = Math.Min(centroid.Length, add.Length);
        var result = new float[len];
        for (var i = 0; i < len; i++)
        {
            result[i] = (centroid[i] * count + add[i]) / (count + 1);
        }
        return result;
    }

    internal static double Cosine(float[] a, float[] b)
    {
        var len = Math.Min(a.Length, b.Length);
        double dot = 0, magA = 0, magB = 0;
        for (var i = 0; i < len; i++)
        {
            dot += a[i] * b[i];
            magA += a[i] * a[i];
            magB += b[i] * b[i];
        }
        // A zero-magnitude vector yields 0, which avoids dividing by zero and keeps such a vector
        // from matching any positive threshold.
        return magA == 0 || magB == 0 ? 0 : dot / (Math.Sqrt(magA) * Math.Sqrt(magB));
    }
}
