/*
 * Shows the toasts held by an injected GfToastService as a stack of clickable divs, each with an
 * icon picked from its kind and its message. The component subscribes to the service's OnChange in
 * OnInitialized and rerenders through InvokeAsync, so change notifications raised outside the
 * renderer's context are marshalled onto it. Dispose removes the handler again.
 */
using System;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Shared;

[Authorize]
public class GfToastHost : ComponentBase, IDisposable
{
    [Inject] private GfToastService Toasts { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-host");

        foreach (var toast in Toasts.Toasts)
        {
            var current = toast;
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "toast " + current.Kind);
            // Clicking anywhere on a toast asks the service to dismiss it by its Id.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toasts.Dismiss(current.Id)));
            // Keying by Id lets the diff keep each toast's element when others are added or
            // removed; Blazor rejects duplicate keys, so Ids must be unique within the list.
            builder.SetKey(current.Id);

            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "icon");
            builder.OpenComponent<GfIcon>(7);
            builder.AddComponentParameter(8, "Name", KindIcon(current.Kind));
            builder.AddComponentParameter(9, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(10, "\r\n            ");

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "flex-1");
            builder.AddContent(13, current.Message);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
        => Toasts.OnChange += OnToastsChanged;

    private void OnToastsChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Toasts.OnChange -= OnToastsChanged;

    /// <summary>
    /// Unknown or null kinds fall back to "bolt". Both the danger/error and warn/warning pairs
    /// share the "alert" icon, so they differ only through the CSS class built from Kind.
    /// </summary>
    private static string KindIcon(string kind)
        => kind switch
        {
            "success"              => "check",
            "danger" or "error"    => "alert",
            "warn" or "warning"    => "alert",
            _                      => "bolt",
        };
}
