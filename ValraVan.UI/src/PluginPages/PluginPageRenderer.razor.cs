/*
 * Renders a list of plugin page components and gives each one its own model plus the shared plugin
 * name, scope and data context, passed through a parameter dictionary.
 */
using System.Collections.Generic;
using M = ValraVan.UI.Abstractions.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using ValraVan.UI.Services;

namespace ValraVan.UI.Components.PluginPages;

[Authorize]
public partial class PluginPageRenderer : ComponentBase
{
    [Parameter, EditorRequired] public List<M.UiPageComponent> Components { get; set; } = new();
    [Parameter, EditorRequired] public string PluginName { get; set; } = "";
    [Parameter, EditorRequired] public M.UiScopeContext Scope { get; set; } = default!;
    [Parameter] public M.UiPluginDataContext? ParentContext { get; set; }

    private M.UiPluginDataContext _context = new();

    protected override void OnInitialized()
    {
        // The context is chosen once, at initialization, so a nested renderer shares its parent's
        // context object and later ParentContext changes are not picked up.
        _context = ParentContext ?? new M.UiPluginDataContext();
    }

    /// <summary>
    /// The keys must match parameter names on the component that receives this dictionary.
    /// </summary>
    private Dictionary<string, object?> BuildParameters(M.UiPageComponent component)
    {
        return new Dictionary<string, object?>
        {
            ["Model"] = component,
            ["PluginName"] = PluginName,
            ["Scope"] = Scope,
            ["Context"] = _context
        };
    }
}
