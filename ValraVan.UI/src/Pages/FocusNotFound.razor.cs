/*
 * Renders a fixed not-found page for focus lookups, open only to authorized users at an
 * underscore-prefixed route. The render sets the browser title through PageTitle and then emits
 * static markup, so it never depends on component state.
 */
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// 404 placeholder shown when a requested focus does not exist or is not visible.
/// </summary>
[Authorize]
[Route("/_focus-not-found")]
public class FocusNotFound : ComponentBase
{
    [Inject] private ILogger<FocusNotFound> Logger { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = titleBuilder =>
        {
            titleBuilder.AddContent(2, "Focus not found");
        };

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4,
            "<div class=\"page-body\"><h2>Focus not found</h2>\r\n    <p>The workspace you requested does not exist or is not visible to your account.</p></div>");
    }

    /// <summary>
    /// Because the delay is awaited, Blazor renders the page once before the delay and again after
    /// it, and both renders give identical output.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Task.Delay(30);
    }
}
