using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Resolves an inbound channel request to a user-supplied focus-slug. Reads-only.
/// </summary>
public interface IChannelFocusResolver
{
    /// <summary>
    /// Returns the user-supplied focus-slug for this channel-specific request, or <c>null</c>
    /// if none was supplied — callers proceed with the executor's default-fall-through, which
    /// routes to per-user _default.focus/_tenant.focus via
    /// <see cref="IDefaultFocusProvider.GetStorageSlug"/> when no user-supplied slug applied.
    /// </summary>
    /// <param name="scope">The resolved <see cref="ScopeContext"/> for this request.</param>
    /// <param name="channel">
    /// Channel identifier: "cli", "mcp", "webApi", "web", or "test" (case-insensitive).
    /// Unknown channels throw <see cref="FocusSwitchException"/> rather than
    /// silently falling through — see <see cref="FocusSwitchErrorCode.UnrecognizedChannel"/>.
    /// </param>
    /// <param name="cancellationToken">Token to cancel the resolution.</param>
    /// <returns>The pending focus slug for this request (transient, for logging by the channel) or null.</returns>
    Task<string?> ResolveAsync(ScopeContext scope, string channel, CancellationToken cancellationToken = default);
}
