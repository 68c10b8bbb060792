/*
 * Blocks in-app navigation while the Dirty parameter is true and shows a warning banner instead. A
 * NavigationLock sends each internal navigation to GuardAsync, which cancels it, remembers the
 * target URL and renders the banner. While dirty, ConfirmExternalNavigation also asks the browser
 * to confirm leaving the app. The banner's "Leave anyway" button re-issues the stored navigation
 * through LeaveAnyway, which sets a one-shot flag so GuardAsync lets that one attempt through.
 * Clearing Dirty, or pressing the banner's close button, discards the stored target and hides the
 * banner.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Kit;

/// <summary>Prevents <c>&lt;NavLink&gt;</c>/programmatic navigation while dirty; shows an in-shell warning banner.</summary>
public class GfDirtyGuard : ComponentBase
{
    [Parameter, EditorRequired] public bool Dirty { get; set; }
    [Parameter] public string Message { get; set; } = "You have unsaved changes — save or cancel them before leaving.";
    [Parameter] public string? BannerStyle { get; set; }
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// URL of the last cancelled navigation; a non-null value means the banner is showing.
    /// </summary>
    private string? _blockedTarget;
    /// <summary>
    /// One-shot bypass set by LeaveAnyway and used up by the next GuardAsync call, so the
    /// navigation the user confirmed is not blocked again.
    /// </summary>
    private bool _leaving;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavigationLock>(0);
        builder.AddComponentParameter(1, nameof(NavigationLock.ConfirmExternalNavigation), Dirty);
        builder.AddComponentParameter(2, nameof(NavigationLock.OnBeforeInternalNavigation),
            EventCallback.Factory.Create<LocationChangingContext>(this, GuardAsync));
        builder.CloseComponent();

        // Only the NavigationLock renders until a navigation has been blocked.
        if (_blockedTarget is null) return;

        // ---- Warning banner ----
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "banner warn");
        builder.AddAttribute(5, "style", BannerStyle);

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "icon");
        builder.OpenComponent<GfIcon>(8);
        builder.AddComponentParameter(9, "Name", "alert");
        builder.AddComponentParameter(10, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "flex-1");
        builder.AddContent(14, Message);
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-sm ghost");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveAnyway));
        builder.AddContent(19, "Leave anyway");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n        ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn btn-sm btn-icon ghost");
        // Only dismisses the banner; Dirty is unchanged, so the next navigation is blocked again.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _blockedTarget = null; }));
        builder.OpenComponent<GfIcon>(24);
        builder.AddComponentParameter(25, "Name", "x");
        builder.AddComponentParameter(26, "Size", 11);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement(); // banner
    }

    protected override void OnParametersSet() { if (!Dirty) _blockedTarget = null; }

    private Task GuardAsync(LocationChangingContext ctx)
    {
        // The flag is reset before returning, so only the one navigation started by LeaveAnyway
        // skips the check.
        if (_leaving) { _leaving = false; return Task.CompletedTask; }
        if (!Dirty) return Task.CompletedTask;
        ctx.PreventNavigation();
        _blockedTarget = ctx.TargetLocation;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void LeaveAnyway()
    {
        if (_blockedTarget is null) return;
        _leaving = true;
        Nav.NavigateTo(_blockedTarget);
    }
}
