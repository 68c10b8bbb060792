/*
 * Resolves where a plugin's landing URL should go: to the first layout page under /apps/{key}/,
 * else to the connections page when a connection panel carries the same key, else to an empty
 * state. OnParametersSetAsync does the lookups each time parameters are set and records only the
 * empty-state outcome in _noPages. Any exception during the lookups also leads to the empty state.
 * BuildRenderTree reads nothing but that flag, so the component renders no markup while a redirect
 * is under way.
 */
namespace ValraVan.UI.Components.PluginPages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

/// <summary>
/// <c>/apps/{key}</c>: redirect to the plugin's first page from the layout data,
/// else to the connections page when the plugin has a Connection Panel, else the empty state.
/// </summary>
[Authorize]
[Route("/apps/{PluginKey}")]
public class PluginLandingHost : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IUiPluginPageService PluginPageService { get; set; } = default!;
    [Inject] private IUiLayoutService LayoutService { get; set; } = default!;

    [Parameter] public string PluginKey { get; set; } = "";

    /// <summary>
    /// Set when neither redirect applies or a lookup throws; nothing in this class clears it again.
    /// </summary>
    private bool _noPages;

    protected override async Task OnParametersSetAsync()
    {
        try
        {
            UiLayoutData data = await LayoutService.GetLayoutDataAsync();
            string prefix = $"/apps/{PluginKey}/";
            // The trailing slash keeps key "crm" from matching "/apps/crm2/x". Comparison ignores
            // case, and the first match in PluginPages order wins.
            UiPluginNavItem? first = data.PluginPages.FirstOrDefault(p => p.Href.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // replace: true swaps the current history entry, so Back does not return to
            // /apps/{key} and bounce forward again.
            if (first != null) { Nav.NavigateTo(first.Href, forceLoad: false, replace: true); return; }

            IReadOnlyList<UiConnectionPanel> panels = await PluginPageService.ListConnectionPanelsAsync();
            if (panels.Any(p => string.Equals(p.PluginKey, PluginKey, StringComparison.OrdinalIgnoreCase)))
            {
                Nav.NavigateTo("/me/connections", forceLoad: false, replace: true); return;
            }

            _noPages = true;
        }
        catch { _noPages = true; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until the flag is set, including while a redirect is pending, no markup is emitted.
        if (_noPages)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page-body");
            builder.OpenComponent<GfEmptyState>(2);
            builder.AddComponentParameter(3, "Message", "No pages available");
            builder.AddComponentParameter(4, "Hint", "This plugin has no pages configured.");
            builder.AddComponentParameter(5, "Style", "padding:80px 24px;max-width:520px;margin:0 auto");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(7, "<a class=\"btn accent\" href=\"/admin/plugins\">Back to Registry</a>")));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
