/*
 * Renders a placeholder block for empty views: an icon named by Icon ("inbox" by default), the
 * Message line, an optional Hint line, and optional ChildContent wrapped below them. Setting Show
 * to false renders nothing, so callers can keep the component in markup and toggle it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Kit;

/// <summary>Varied empty state: icon (default inbox) + message + optional hint, with a child content slot.</summary>
public class GfEmptyState : ComponentBase
{
    [Parameter, EditorRequired] public string Message { get; set; } = "";
    [Parameter] public string? Hint { get; set; }
    [Parameter] public string Icon { get; set; } = "inbox";
    [Parameter] public string? Style { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Show { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When hidden, no element is emitted at all, not even the empty container.
        if (!Show) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "empty");
        builder.AddAttribute(2, "style", Style);

        builder.OpenComponent<GfIcon>(3);
        builder.AddComponentParameter(4, "Name", Icon);
        builder.AddComponentParameter(5, "Size", 24);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n        ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "font-size:13px;color:var(--text-2)");
        builder.AddContent(9, Message);
        builder.CloseElement();

        // Hint is tested against null only, so an empty Hint still renders an empty div.
        if (Hint is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "fs-11");
            builder.AddContent(12, Hint);
            builder.CloseElement();
        }

        if (ChildContent is not null)
        {
            // The wrapper adds a small top gap between the text and any caller-supplied content.
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "style", "margin-top:4px");
            builder.AddContent(15, ChildContent);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
