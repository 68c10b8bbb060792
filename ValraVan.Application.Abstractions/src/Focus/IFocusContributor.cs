/*
 * Adds categorized content to a focus key on behalf of a given scope and reports the outcome as a
 * boolean.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Focus;

public interface IFocusContributor
{
    Task<bool> ContributeAsync(ScopeContext onBehalfOfScope, string focusKey, string content, string category, CancellationToken ct = default);
}
