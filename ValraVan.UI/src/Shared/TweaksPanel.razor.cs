/*
 * Renders a floating button that opens or closes a panel of theme, accent and density choices. The
 * component's fields hold the current choices, and each click handler updates its field before
 * sending the value to the browser through gfUi. On the first render, the stored values are read
 * back through gfUi.get and applied. The host is told the dark flag, and the panel is redrawn.
 * Because the handlers are wrapped in EventCallbacks, each click is followed by a re-render that
 * reflects the new field value.
 */
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Shared;

/// <summary>
/// Floating theme / density / accent tweaks. Dark, density and accent hue live in the browser,
/// so the panel drives them through narrow JS hooks (gfUi.setTheme/setDensity/setAccentHue +
/// gfUi.get for the initial state). The dark flag is also reported to the host via
/// <see cref="OnDarkChanged"/>.
/// </summary>
[Authorize]
public class TweaksPanel : ComponentBase
{
    /// <summary>Fired with the dark flag once the stored theme is read on first render, and
    /// whenever the user toggles dark mode.</summary>
    [Parameter] public EventCallback<bool> OnDarkChanged { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Only Toggle changes this. Both the floating button and the panel's close button call Toggle.
    /// </summary>
    private bool _open;
    private bool _dark;
    private string _density = "compact";
    private int _accentH = 252; // mirrors the CSS fallback so nothing jumps first paint

    /// <summary>
    /// The array order is the order the buttons appear in. Each value is passed verbatim to
    /// gfUi.setDensity.
    /// </summary>
    private static readonly string[] Densities = ["compact", "regular", "comfy"];
    /// <summary>
    /// Hue is what the active swatch is matched on and what is sent to the browser; Hex only paints
    /// the swatch. A stored hue outside this list, such as 100, leaves no swatch marked.
    /// </summary>
    private static readonly Accent[] Accents =
    [
        new("Indigo", "#5B5FE3", 252),
        new("Teal", "#16A085", 165),
        new("Terracotta", "#D97757", 35),
        new("Sky", "#0EA5E9", 220),
    ];

    private record Accent(string Name, string Hex, int Hue);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "twk-fab");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(3, "title", "Tweaks");
        builder.OpenComponent<GfIcon>(4);
        // The icon switches between "spark" when closed and "x" when open, because Toggle's
        // callback triggers a re-render.
        builder.AddComponentParameter(5, "Name", _open ? "x" : "spark");
        builder.AddComponentParameter(6, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();

        // While closed, only the floating button is rendered.
        if (!_open)
        {
            return;
        }

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "twk");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "twk-hd");
        builder.AddMarkupContent(11, "<b>Tweaks</b>\r\n            ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "twk-close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(15, "aria-label", "Close");
        builder.AddMarkupContent(16, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n        ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "twk-bd");
        builder.AddMarkupContent(20, "<div class=\"twk-sec\">Theme</div>\r\n            ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "twk-line");
        builder.AddMarkupContent(23, "<span>Dark mode</span>\r\n                ");
        builder.OpenElement(24, "span");
        // When dark mode is off, the class is "toggle " with a trailing space, which still matches
        // the toggle class.
        builder.AddAttribute(25, "class", "toggle " + (_dark ? "on" : ""));
        builder.AddAttribute(26, "role", "switch");
        builder.AddAttribute(27, "aria-checked", _dark);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDark));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n            ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "twk-line");
        builder.AddMarkupContent(32, "<span>Accent</span>\r\n                ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "twk-swatches");
        // Sequence numbers 35–39 repeat on each iteration without keys, so swatches are matched to
        // earlier ones by position.
        foreach (var accent in Accents)
        {
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "twk-sw " + (_accentH == accent.Hue ? "on" : ""));
            builder.AddAttribute(37, "style", "background:" + accent.Hex);
            builder.AddAttribute(38, "title", accent.Name);
            // A C# foreach gives each iteration its own accent variable, so each button's lambda
            // sets its own hue.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAccentAsync(accent.Hue)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n            ");
        builder.AddMarkupContent(41, "<div class=\"twk-sec\">Density</div>\r\n            ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "twk-seg");
        foreach (var density in Densities)
        {
            builder.OpenElement(44, "button");
            // The active density is an exact string match. A stored value outside Densities is
            // kept in _density, but no button is highlighted.
            builder.AddAttribute(45, "class", _density == density ? "on" : "");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDensityAsync(density)));
            builder.AddContent(47, density);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Browser storage is only reachable through JS interop after rendering has happened, so the
    /// stored state is read once, on the first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }
        try
        {
            // The three reads happen before any field is assigned. If any read throws, every field
            // keeps its default and OnDarkChanged is not raised.
            var theme = await JS.InvokeAsync<string>("gfUi.get", "gf-theme");
            var density = await JS.InvokeAsync<string>("gfUi.get", "gf-density");
            var hue = await JS.InvokeAsync<string>("gfUi.get", "gf-accent-h");
            // Any value other than "dark", including null, means light.
            _dark = theme == "dark";
            if (!string.IsNullOrEmpty(density))
            {
                _density = density;
            }
            // A missing or non-numeric hue keeps the default of 252.
            if (int.TryParse(hue, out var h))
            {
                _accentH = h;
            }
            await OnDarkChanged.InvokeAsync(_dark);
            // OnAfterRenderAsync does not re-render by itself, so the values just read would not
            // show without this call.
            StateHasChanged();
        }
        catch
        {
            // Prerender / JS blocked — keep defaults.
        }
    }

    private void Toggle() => _open = !_open;

    private async Task ToggleDark()
    {
        // The flag flips first, then the theme is applied in the browser, and only then is the
        // host told the new value.
        _dark = !_dark;
        await JS.InvokeVoidAsync("gfUi.setTheme", _dark ? "dark" : "light");
        await OnDarkChanged.InvokeAsync(_dark);
    }

    private async Task SetDensityAsync(string d)
    {
        // The field is set first so that the re-render after the click highlights the chosen
        // density.
        _density = d;
        await JS.InvokeVoidAsync("gfUi.setDensity", d);
    }

    private async Task SetAccentAsync(int hue)
    {
        // The field is set first so that the re-render after the click marks the chosen swatch.
        _accentH = hue;
        await JS.InvokeVoidAsync("gfUi.setAccentHue", hue);
    }
}
