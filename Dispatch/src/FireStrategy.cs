namespace Dispatch;

/// <summary>
/// Controls whether a specific message type is enqueued for fire-and-forget dispatch.
/// </summary>
/// <remarks>
/// <para>
/// The mediator's global fire-forget channel exists for messages that are otherwise gated behind
/// it. <see cref="Default"/> defers to the mediator-wide default (which is also the runtime
/// fallback for types with no explicit configuration); <see cref="Allow"/>/<see cref="Disallow"/>
/// are explicit per-type overrides; <see cref="Prefer"/> makes the message fire-and-forget.
/// </para>
/// </remarks>
public enum FireStrategy
{
    /// <summary>In AllowList mode this excludes the type; in ExcludeList mode it uses the default handling.</summary>
    Default,

    /// <summary>Enables fire-and-forget handling for the type in either mode.</summary>
    Allow,

    /// <summary>Excludes the type from the global fire-forget strategy, in either mode.</summary>
    Disallow,

    /// <summary>Forces the mediator to handle messages in a fire-and-forget manner.</summary>
    Prefer,
}
