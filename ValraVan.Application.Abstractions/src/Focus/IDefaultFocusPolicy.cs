namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Decides which focus keys are runtime-managed <i>defaults</i> rather than a user's own focus.
///
/// Consulted by purge paths that are intended to sweep stale user data (e.g. the
/// <c>focus reset</c> admin command) so they never delete the runtime-managed default state.
///
/// Lives in Application.Abstractions: the store (RedisFocusCoherenceStore) consults it to guard
/// the purge, rather than the consumer layering on (and maintaining a second copy of) the
/// signature rule. Implemented in Foundation.Operations / Kernel, injected into Application.
/// </summary>
public interface IDefaultFocusPolicy
{
    /// <summary>
    /// True when the focus key belongs to the runtime-managed seeded inventory and must be
    /// preserved across broad stale-data purges.
    /// </summary>
    bool IsDefault(string focusKey);
}
