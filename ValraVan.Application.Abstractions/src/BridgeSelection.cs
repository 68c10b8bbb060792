namespace ValraVan.Application.Abstractions;

// Route to the named bridge when one is selected, else take the first candidate.
public static class BridgeSelection
{
    // Returns the candidate whose bridge id matches targetBridgeId
    // (case-insensitive) when one is given; otherwise the first candidate;
    // otherwise null. A named target with no match returns null rather than
    // falling through to the first candidate -- silently posting to the wrong
    // channel is worse than refusing.
    public static T? Select<T>(IEnumerable<T> candidates, Func<T, string> bridgeIdOf, string? targetBridgeId) where T : class =>
        string.IsNullOrWhiteSpace(targetBridgeId)
            ? candidates.FirstOrDefault()
            : candidates.FirstOrDefault(c => string.Equals(bridgeIdOf(c), targetBridgeId, StringComparison.OrdinalIgnoreCase));
}
