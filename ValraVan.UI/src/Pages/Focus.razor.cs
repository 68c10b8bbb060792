using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Focus-key landing route. Sets the page title and hands off to the full-screen
/// /landscape view for the same key, replacing this entry in the browser history.
/// </summary>
[Authorize]
[Route("/focus/{FocusKey}")]
public class Focus : ComponentBase
{
    /// <summary>
    /// Injected by the framework before OnInitialized runs.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Parameter] public string FocusKey { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 2 and 3 are local to this fragment and only need to stay stable
        // between renders.
        RenderFragment title = titleBuilder =>
        {
            titleBuilder.AddContent(2, "Focus: ");
            titleBuilder.AddContent(3, FocusKey);
        };

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
    }

    /// <summary>
    /// Escaping keeps a key containing '/' or '?' inside one path segment. replace: true swaps this
    /// history entry, so Back skips the forwarding route instead of bouncing forward again.
    /// </summary>
    protected override void OnInitialized()
        => Nav.NavigateTo($"/landscape/{Uri.EscapeDataString(FocusKey)}", forceLoad: false, replace: true);
}
