/*
 * Renders a titled card and nests the model's child components inside it through
 * PluginPageRenderer. The children receive the same plugin name and scope as the panel, and the
 * panel's own context as their parent context. The panel holds no state of its own and simply
 * re-renders whatever its parameters describe.
 */
using ValraVan.UI.Abstractions.Models;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Components.PluginPages.Renderers
{
    [Authorize]
    public class PanelRenderer : ComponentBase
    {
        [Parameter][EditorRequired] public UiPanelComponent Model { get; set; } = default!;
        [Parameter][EditorRequired] public UiScopeContext Scope { get; set; } = default!;
        [Parameter][EditorRequired] public UiPluginDataContext Context { get; set; } = default!;
        [Parameter][EditorRequired] public string PluginName { get; set; } = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:14px 16px;margin-bottom:16px");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "font-size:14px;font-weight:600;margin-bottom:10px");
            builder.AddContent(5, Model.Title);
            builder.CloseElement();
            // With no children the card shows only its title, and no nested renderer or context
            // wiring is created.
            if (Model.Children.Count > 0)
            {
                builder.OpenComponent<PluginPageRenderer>(6);
                builder.AddComponentParameter(7, "Components", Model.Children);
                builder.AddComponentParameter(8, "PluginName", PluginName);
                builder.AddComponentParameter(9, "Scope", Scope);
                builder.AddComponentParameter(10, "ParentContext", Context);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
    }
}
