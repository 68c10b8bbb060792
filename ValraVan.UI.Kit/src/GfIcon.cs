/*
 * Renders one decorative span whose text is a glyph looked up by Name, with a per-name CSS class
 * and a square box sized to Size pixels. Unknown names fall back to a bullet.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Kit;

/// <summary>Small inline icon by name (the GfIcon vocabulary), drawn as a glyph sized to <see cref="Size"/> px.</summary>
public class GfIcon : ComponentBase
{
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "chevR" matches but "chevr" falls back
    /// to the default glyph.
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["agent"] = "◉", ["alert"] = "⚠", ["archive"] = "▤", ["audit"] = "☰", ["bell"] = "🔔",
        ["bolt"] = "⚡", ["check"] = "✓", ["chevD"] = "▾", ["chevL"] = "‹", ["chevR"] = "›",
        ["defer"] = "⏲", ["diagnostics"] = "♥", ["doc"] = "▭", ["edit"] = "✎", ["external"] = "↗",
        ["eye"] = "◎", ["filter"] = "⧩", ["flag"] = "⚑", ["flow"] = "⇄", ["globe"] = "◍",
        ["graph"] = "☍", ["hash"] = "#", ["home"] = "⌂", ["inbox"] = "▣", ["link"] = "🔗",
        ["list"] = "≡", ["login"] = "→", ["logout"] = "←", ["pause"] = "⏸", ["play"] = "▶",
        ["plug"] = "⏚", ["plus"] = "+", ["refresh"] = "↻", ["replay"] = "⟲", ["search"] = "⌕",
        ["send"] = "➤", ["settings"] = "⚙", ["shield"] = "⛉", ["spark"] = "✦", ["taxonomy"] = "⋔",
        ["user"] = "☺", ["x"] = "✕",
    };

    [Parameter] public string Name { get; set; } = "";
    [Parameter] public int Size { get; set; } = 14;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", $"gf-icon gf-icon-{Name}");
        builder.AddAttribute(2, "aria-hidden", "true");
        // Size sets font, width and height alike, so the default 14 gives a 14px square.
        builder.AddAttribute(3, "style", $"font-size:{Size}px;width:{Size}px;height:{Size}px");
        // GetValueOrDefault returns the bullet for any name missing from the table, including the
        // empty default Name.
        builder.AddContent(4, Glyphs.GetValueOrDefault(Name, "•"));
        builder.CloseElement();
    }
}
