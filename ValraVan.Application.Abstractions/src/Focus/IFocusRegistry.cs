/*
 * Registers focus slugs against a scope and answers visibility queries, either for one slug or for
 * every slug the scope can see.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Focus;

public interface IFocusRegistry
{
    Task RegisterAsync(string slug, ScopeContext scope, CancellationToken cancellationToken = default);
    Task<bool> IsVisibleTo(string slug, ScopeContext scope, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetVisibleSlugs(ScopeContext scope, CancellationToken cancellationToken = default);
}
