/*
 * Renders a banner div with the class "banner " plus Kind. It adds an alert icon for the danger
 * and warn kinds and a close button only when OnDismiss is bound, and renders nothing when Message
 * is null or empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Kit;

public class GfBanner : ComponentBase
{
    [Parameter] public string? Message { get; set; }
    [Parameter] public string? Kind { get; set; } = "danger";
    [Parameter] public EventCallback OnDismiss { get; set; }
    [Parameter] public string? Style { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Because an empty message renders nothing, the banner can stay in markup and appear only
        // once text is set.
        if (string.IsNullOrEmpty(Message)) return;

        builder.OpenElement(0, "div");
        // A null Kind gives the class "banner " with no modifier.
        builder.AddAttribute(1, "class", "banner " + Kind);
        builder.AddAttribute(2, "style", Style);

        // Alert icon only for the danger and warning kinds
        if (Kind is "danger" or "warn")
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "icon");
            builder.OpenComponent<GfIcon>(5);
            builder.AddComponentParameter(6, "Name", "alert");
            builder.AddComponentParameter(7, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "flex-1");
        builder.AddContent(10, Message);
        builder.CloseElement();

        // The close button appears only when a parent has bound OnDismiss.
        if (OnDismiss.HasDelegate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-sm btn-icon ghost");
            // Converts the parameterless OnDismiss into the MouseEventArgs callback that onclick
            // expects.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDismiss));
            builder.OpenComponent<GfIcon>(14);
            builder.AddComponentParameter(15, "Name", "x");
            builder.AddComponentParameter(16, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
