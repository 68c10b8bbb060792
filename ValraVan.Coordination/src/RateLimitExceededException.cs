/*
 * An exception type that exposes a key and a RateLimitResult.
 */
namespace ValraVan.Coordination;

public class RateLimitExceededException : Exception
{
    public string Key { get; }
    public RateLimitResult Result { get; }
}
