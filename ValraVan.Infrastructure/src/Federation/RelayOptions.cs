namespace ValraVan.Infrastructure.Federation;

/// <summary>The relay client's own settings — the address and the access key of the instance's server.</summary>
/// <remarks>
/// An empty address means the default, in-process gateway is used and nothing leaves
/// the process. That is the default rather than an error, because the gateway is the
/// thing that decides where traffic goes: refusing to start in its absence
/// would make unconfigured federation a boot failure instead of a visibly empty feature.
///
/// <para>
/// Release thirteen. Previously these values came from configuration at composition
/// time, which meant "join a server" required editing a file. The pipe now follows
/// the instance: it is written here when the <c>ServerKey</c> is signed and cleared
/// when the join is left, and <c>RelayEndpointHandler</c> reads it per request so
/// the client never holds a stale snapshot of the address or the credential.
/// </para>
/// </remarks>
public sealed class RelayOptions
{
    public const string SectionName = "Federation:Relay";

    /// <summary>
    /// May be null or blank. IsConfigured treats both as not joined, and the handler then throws
    /// instead of sending.
    /// </summary>
    public string BaseUrl { get; set; }

    /// <summary>The bearer credential.</summary>
    public string BearerSecret { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only the address decides. A blank secret still counts as configured, and requests then go
    /// without a credential.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);
}
