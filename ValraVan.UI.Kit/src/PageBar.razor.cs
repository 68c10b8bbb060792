using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Kit;

/// <summary>
/// The workbench page bar — title with optional crumb, meta slot,
/// command-search box, actions. The title block is a level-1 heading with
/// tabindex=-1, which keeps it out of the Tab loop but programmatically focusable.
/// </summary>
public class PageBar : ComponentBase
{
    /// <summary>Displayed title.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Optional crumb; clickable when <see cref="CrumbHref"/> is set.</summary>
    [Parameter] public string? Crumb { get; set; }

    /// <summary>Optional crumb target URL.</summary>
    [Parameter] public string? CrumbHref { get; set; }

    /// <summary>Right-aligned meta slot (tags, badges).</summary>
    [Parameter] public RenderFragment? Meta { get; set; }

    /// <summary>Right-aligned action buttons.</summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Renders the command-search "search box" (icon + ⌘K kbd). A visual
    /// affordance only — the box has no handler.
    /// </summary>
    [Parameter] public bool Search { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-bar");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-title");
        // tabindex -1 lets code move focus to the title, e.g. after navigation, without adding a
        // Tab stop.
        builder.AddAttribute(4, "tabindex", "-1");
        // A div with role heading and aria-level 1 is announced as a level-1 heading while keeping
        // the bar's own layout styles.
        builder.AddAttribute(5, "role", "heading");
        builder.AddAttribute(6, "aria-level", "1");
        // Whitespace-only crumbs are treated as absent, so no stray separator is drawn.
        if (!string.IsNullOrWhiteSpace(Crumb))
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "page-crumb");
            // Without an href the crumb is plain text, not a dead link.
            if (!string.IsNullOrWhiteSpace(CrumbHref))
            {
                builder.OpenElement(9, "a");
                builder.AddAttribute(10, "href", CrumbHref);
                builder.AddAttribute(11, "style", "color:inherit;text-decoration:none");
                builder.AddContent(12, Crumb);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(13, Crumb);
            }
            // The slash sits inside the crumb span, so it appears only when a crumb does.
            builder.AddMarkupContent(14, "<span style=\"margin:0 4px\">/</span>");
            builder.CloseElement();
        }
        builder.AddContent(15, Title);
        builder.CloseElement();

        if (Meta != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "page-meta");
            builder.AddContent(18, Meta);
            builder.CloseElement();
        }

        // The actions container always renders, even empty, which keeps the bar's layout slots
        // stable.
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "page-actions");
        if (Search)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cmdk");
            builder.AddAttribute(23, "title", "Command palette");
            builder.OpenComponent<GfIcon>(24);
            builder.AddComponentParameter(25, "Name", "search");
            builder.AddComponentParameter(26, "Size", 13);
            builder.CloseComponent();
            // The search box has no event handlers; it is only a visual hint for the command
            // palette.
            builder.AddMarkupContent(27, " ");
            builder.AddMarkupContent(28, "<span class=\"fs-12\">Search or jump…</span> ");
            builder.AddMarkupContent(29, "<span class=\"cmdk-kbd\"><span class=\"kbd\">⌘</span><span class=\"kbd\">K</span></span>");
            builder.CloseElement();
        }
        builder.AddContent(30, Actions);
        builder.CloseElement();

        builder.CloseElement();
    }
}
