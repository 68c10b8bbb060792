using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Persists the per-channel-per-scope sticky-pin record. The set verb (3A) writes
/// the slug the user
/// just switched to; the read verb (3B) reads it back. The TTL / auto-cleanup
/// of empty scratch focuses (the storage-bounding concern) is a separate
/// concern owned by the persistence implementation (3E) and not exposed here.
///
/// Mirrors <see cref="IChannelFocusResolver"/>: same channel-string conventions,
/// same scope authority via <see cref="ScopeContext"/>, same fail-fast-on-malformed-input
/// contract so the caller sees <see cref="FocusSwitchException"/> with the right
/// <see cref="FocusSwitchErrorCode"/> rather than a swallowed boolean.
/// </summary>
public interface IChannelFocusPin
{
    /// <summary>
    /// Returns the user-supplied slug last pinned for <paramref name="channel"/> under
    /// <paramref name="scope"/>, or <c>null</c> if nothing has been pinned.
    /// Throws <see cref="FocusSwitchException"/> on malformed input so a misconfigured
    /// channel caller cannot silently miss pin pickup (3B).
    /// </summary>
    Task<string?> GetAsync(ScopeContext scope, string channel, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes <paramref name="focusSlug"/> as the sticky pin for <paramref name="channel"/> under
    /// <paramref name="scope"/>. Overwrites any prior pin (sticky). GC TTL belongs to
    /// the persistence implementation (3E). Throws <see cref="FocusSwitchException"/>
    /// on malformed input (3A) so set handlers can translate to a clear failure.
    /// </summary>
    Task SetAsync(ScopeContext scope, string channel, string focusSlug, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the sticky pin for <paramref name="channel"/> under <paramref name="scope"/>
    /// so subsequent resolves fall through to the next layer (3E).
    /// </summary>
    Task ClearAsync(ScopeContext scope, string channel, CancellationToken cancellationToken = default);
}
