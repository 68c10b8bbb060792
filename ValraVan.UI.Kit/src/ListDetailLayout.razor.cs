using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ValraVan.UI.Kit;

/// <summary>
/// Resizable two-pane list/detail for the workbench. Renders a fixed-width
/// list aside and a flexing detail section; <c>DetailVisible=false</c>
/// collapses back to a single column.
/// </summary>
/// <remarks>
/// <para>
/// <b>Resizable (<see cref="ResizeKey"/> set):</b> a <c>ld-divider</c>
/// handle between the panes lets the user drag the list width
/// (double-click resets); the splitter script is started with the
/// <see cref="MinListWidth"/> / <see cref="MaxListWidth"/> /
/// <see cref="MinDetailWidth"/> clamps and a storage key derived from
/// <see cref="ResizeKey"/>.
/// </para>
/// <para>
/// <b>Nav mode (<see cref="NavMode"/>):</b> a one-pane form view — on
/// mobile the detail fills, and the <c>ld-back</c> row opens the list
/// (<see cref="OpenNav"/>); <see cref="CloseNav"/> returns to the detail.
/// Outside nav mode a back row raising <see cref="OnBack"/> appears when
/// <see cref="HasSelection"/> is <c>true</c> and a handler is set.
/// </para>
/// </remarks>
public class ListDetailLayout : ComponentBase
{
    /// <summary>Left-pane content — toolbar, filter row, list body.</summary>
    [Parameter] public RenderFragment? ListHeader { get; set; }

    /// <summary>Left-pane scrollable content (rows / cards).</summary>
    [Parameter, EditorRequired] public RenderFragment ListBody { get; set; } = null!;

    /// <summary>Right-pane header — detail identity + actions.</summary>
    [Parameter] public RenderFragment? DetailHeader { get; set; }

    /// <summary>Right-pane scrollable content.</summary>
    [Parameter, EditorRequired] public RenderFragment Detail { get; set; } = null!;

    /// <summary>
    /// Optional selection marker the layout uses for mobile pane
    /// state: on mobile the detail pane shows when <c>true</c>, the list
    /// when <c>false</c>. Left null (the default) no mobile pane is set.
    /// </summary>
    [Parameter] public bool? HasSelection { get; set; }

    /// <summary><c>true</c> = show the detail pane; <c>false</c> = single-pane list-only.</summary>
    [Parameter] public bool DetailVisible { get; set; } = true;

    /// <summary>
    /// One-pane form mode: the consumer keeps one pane in the markup and
    /// toggles <see cref="DetailVisible"/>. On mobile the detail pane fills
    /// the viewport and a back row opens the list (the <c>ld-back</c> pattern).
    /// </summary>
    [Parameter] public bool NavMode { get; set; }

    /// <summary>Fires when the user taps the back row outside nav mode; the row
    /// shows only when <c>HasSelection</c> is <c>true</c> and a handler is set.</summary>
    [Parameter] public EventCallback OnBack { get; set; }

    /// <summary>Back-row label.</summary>
    [Parameter] public string BackLabel { get; set; } = "Back";

    /// <summary>
    /// Returns a nav-mode layout from the list to the detail pane on
    /// mobile; no-op when the detail is already showing.
    /// </summary>
    public void CloseNav()
    {
        // Repeated calls cost no extra render; only a real change from list back to detail
        // re-renders.
        if (!_navOpen) return;
        _navOpen = false;
        StateHasChanged();
    }

    private bool _navOpen; // nav-mode only: false = detail pane showing on mobile

    /// <summary>
    /// No StateHasChanged is needed here, since the event callback from the back button re-renders
    /// after the handler returns.
    /// </summary>
    private void OpenNav() => _navOpen = true;

    /// <summary>
    /// Optional CSS-width string for the list pane. Defaults to 400px.
    /// </summary>
    [Parameter] public string ListWidth { get; set; } = "400px";

    /// <summary>
    /// Enables the draggable divider; on whenever <see cref="ResizeKey"/> is set.
    /// </summary>
    private bool Resizable => !string.IsNullOrEmpty(ResizeKey);

    /// <summary>
    /// Storage key for the divider position (prefixed <c>gf.ld.</c>).
    /// Null or empty = no divider, fixed <see cref="ListWidth"/>.
    /// </summary>
    [Parameter] public string? ResizeKey { get; set; }

    /// <summary>Drag clamp floor for the list pane, CSS px.</summary>
    [Parameter] public int MinListWidth { get; set; } = 280;

    /// <summary>Drag clamp ceiling for the list pane, CSS px.</summary>
    [Parameter] public int MaxListWidth { get; set; } = 720;

    /// <summary>Divider-drag clamp floor for the detail pane, CSS px.</summary>
    [Parameter] public int MinDetailWidth { get; set; } = 280;

    /// <summary>
    /// Used only to start the splitter script; a layout without ResizeKey never calls it.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private ElementReference _root;
    private bool _wired;

    private string CssClass
    {
        get
        {
            // A resizable layout only gets its modifier while both panes show; a collapsed single
            // pane never carries ld--resizable.
            if (DetailVisible) return Resizable ? "ld--resizable" : "";
            return "ld--single"; // single pane — list fills
        }
    }

    // Rendered as data-mpane; the stylesheet picks the visible pane on mobile.
    private string? MobilePane
    {
        get
        {
            if (!NavMode)
            {
                // Null means the consumer gave no selection state, so no data-mpane attribute is
                // written and the stylesheet's default applies.
                if (!HasSelection.HasValue) return null;                  // consumer lets mobile default
                // A selection alone is not enough: with DetailVisible false the detail section is
                // not rendered, so mobile must show the list.
                return DetailVisible && HasSelection.Value ? "detail" : "list";
            }
            // One-pane form view: detail until the back row opens the list.
            return _navOpen ? "list" : "detail";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site and never reused, so the diff can match
        // conditional blocks across renders even when earlier blocks drop out.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ld " + CssClass);
        // A null value leaves the attribute off entirely rather than rendering an empty string.
        builder.AddAttribute(2, "data-mpane", MobilePane);
        // ListWidth goes in as a CSS custom property, so any CSS length works, e.g. "400px" or
        // "30%"; the splitter script receives the pixel clamps separately.
        builder.AddAttribute(3, "style", "--ld-list-width: " + ListWidth);
        // The captured root is what the splitter script binds to, so the capture must stay on the
        // outer div.
        builder.AddElementReferenceCapture(4, element => _root = element);

        builder.OpenElement(5, "aside");
        builder.AddAttribute(6, "class", "ld-list");
        if (ListHeader != null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ld-list-header");
            builder.AddContent(9, ListHeader);
            builder.CloseElement();
        }
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ld-list-scroll");
        builder.AddContent(12, ListBody);
        builder.CloseElement();
        builder.CloseElement();

        if (DetailVisible)
        {
            if (Resizable)
            {
                // The divider is static markup; dragging and double-click reset live entirely in
                // the splitter script, which finds it under the root.
                builder.AddMarkupContent(13,
                    "<div class=\"ld-divider\" role=\"separator\" aria-orientation=\"vertical\" title=\"Drag to resize · double-click to reset\"></div>");
            }

            builder.OpenElement(14, "section");
            builder.AddAttribute(15, "class", "ld-detail");
            // Nav mode takes precedence: its back row opens the list locally and never raises
            // OnBack, even when a handler is set.
            if (NavMode)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "ld-back-row");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "ld-back");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNav));
                builder.OpenComponent<GfIcon>(22);
                builder.AddComponentParameter(23, "Name", "list");
                builder.AddComponentParameter(24, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(25, " ");
                builder.AddContent(26, BackLabel);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (HasSelection.GetValueOrDefault() && OnBack.HasDelegate)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "ld-back-row");
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "type", "button");
                builder.AddAttribute(31, "class", "ld-back");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
                builder.OpenComponent<GfIcon>(33);
                builder.AddComponentParameter(34, "Name", "chevL");
                builder.AddComponentParameter(35, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(36, " ");
                builder.AddContent(37, BackLabel);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (DetailHeader != null)
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "ld-detail-header");
                builder.AddContent(40, DetailHeader);
                builder.CloseElement();
            }
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "ld-detail-scroll");
            builder.AddContent(43, Detail);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs on every render until wiring succeeds, not only the first, so a layout whose
        // ResizeKey is set later, or whose first attempt failed, still gets wired once.
        if (!Resizable || _wired) return;
        try
        {
            // The storage key is "gf.ld." plus ResizeKey, e.g. ResizeKey "orders" stores under
            // "gf.ld.orders"; layouts sharing a key share a saved width.
            await JS.InvokeVoidAsync("gfSplitter.init", _root, "gf.ld." + ResizeKey,
                MinListWidth, MaxListWidth, MinDetailWidth);
            // Set only after the call returns, so a failed attempt is retried on the next render.
            _wired = true;
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }
}
