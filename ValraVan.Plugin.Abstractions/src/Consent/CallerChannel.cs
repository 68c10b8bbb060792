namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// The channel a granted consent is bound to. A grant for one channel cannot
/// be replayed on another.
/// </summary>
public enum CallerChannel
{
    /// <summary>
    /// Zero is the default of an unset field, so an uninitialised channel reads as Unknown rather
    /// than as a real channel.
    /// </summary>
    Unknown = 0,

    /// <summary>A direct, authenticated user turn (chat UI, API user token).
    /// Proof = the caller's own user JWT.</summary>
    Interactive = 1,

    /// <summary>An MCP /mcp/{mcpId}/{capability_token} call with no user JWT –
    /// a background worker or autonomous agent must ask for user ratification.</summary>
    Agent = 2,

    /// <summary>An internal SYSTEM-account call (scheduler, system:full MCP).
    /// Proof = the SYSTEM JWT in the caller's bearer; never reaches a provider.</summary>
    System = 3,

    /// <summary>The server-rendered UI.</summary>
    Ui = 4,

    /// <summary>A REST API call.</summary>
    RestApi = 5,

    /// <summary>An MCP tool call carrying a user identity.</summary>
    Mcp = 6,

    /// <summary>The heartbeat (proactive notification) channel.</summary>
    Heartbeat = 7,

    /// <summary>A host-internal service acting for a user (e.g. a workflow step).</summary>
    InternalService = 8,

    /// <summary>An effect of an authored process (workflow) definition.</summary>
    AuthoredProcess = 9,

    /// <summary>Same value as <see cref="Interactive"/>.</summary>
    User = Interactive,
}
