using ValraVan.Application.Abstractions.Actions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiActionCatalogService"/>. As of FN6.4 the catalog is
/// plugin-owned data: the Api only parses the UI's strongly-typed strings and
/// forwards to the root <see cref="IActionCatalog"/>, which aggregates the
/// <c>PluginActionsProvider</c>s of every enabled plugin.
/// </summary>
public sealed class ServerActionCatalogService(IActionCatalog catalog) : IUiActionCatalogService
{
    private readonly IActionCatalog _catalog = catalog;

    public IReadOnlyList<ActionDescriptor> Query(string? binding, string? intent, string? source)
        => _catalog.Query(ParseBinding(binding), ParseIntent(intent), string.IsNullOrWhiteSpace(source) ? null : source);

    public ActionDescriptor? TryGet(string id)
        => _catalog.TryGet(id);

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so "3" parses to whatever member has that value.
    /// </summary>
    private static ActionBinding? ParseBinding(string? s)
        => Enum.TryParse<ActionBinding>(s, ignoreCase: true, out var b) ? b : null;

    private static ActionIntent? ParseIntent(string? s)
        => Enum.TryParse<ActionIntent>(s, ignoreCase: true, out var i) ? i : null;
}
