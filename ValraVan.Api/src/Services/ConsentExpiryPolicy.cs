namespace ValraVan.Api.Services;

/// <summary>
/// One reading of a consent rule's expiry for every surface that writes rules: stored in UTC and
/// rejected when already past.
/// </summary>
public static class ConsentExpiryPolicy
{
    /// <summary>
    /// Brings an expiry to UTC; a value without a kind is taken as UTC. Null (no expiry) stays null.
    /// </summary>
    public static DateTime? Normalize(DateTime? expiresAt) => expiresAt switch
    {
        null => null,
        { Kind: DateTimeKind.Utc } v => v,
        { Kind: DateTimeKind.Local } v => v.ToUniversalTime(),
        { } v => DateTime.SpecifyKind(v, DateTimeKind.Utc),
    };

    /// <summary>True when a normalised expiry is set and not after now.</summary>
    public static bool IsPast(DateTime? normalizedExpiresAt)
        => normalizedExpiresAt is { } v && v <= DateTime.UtcNow;
}
