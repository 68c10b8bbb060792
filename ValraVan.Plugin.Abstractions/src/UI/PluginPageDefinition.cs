using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

/// <summary>
/// A page a plugin contributes at runtime; the manifest only declares it.
/// <see cref="VisibilityFor"/> optionally decides per caller whether it can be shown.
/// </summary>
public record PluginPageDefinition
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string? Icon { get; init; }
    public List<string>? Scopes { get; init; }
    public List<PageComponent> Components { get; init; } = [];
    public Func<PluginPageContext, ValueTask<PageVisibility>>? VisibilityFor { get; init; }
}

/// <summary>What a visibility predicate sees: the caller's scope and the request's services.</summary>
public sealed record PluginPageContext(ScopeContext Scope, IServiceProvider Services);

/// <summary>
/// Visibility verdict for a page; <see cref="ActionLabel"/>/<see cref="ActionRoute"/> point the
/// user at the fix (e.g. the configuration page) when the page is not shown.
/// </summary>
public sealed record PageVisibility(PageState State, string? Reason, string? ActionLabel, string? ActionRoute);
