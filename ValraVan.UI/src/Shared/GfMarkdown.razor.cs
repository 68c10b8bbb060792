/*
 * Renders Content as HTML inside a div and, when the text is long, clips it to a fixed height with
 * a button that toggles between collapsed and expanded. OnParametersSet resets the expanded flag
 * whenever a different Content arrives, so each new body starts collapsed again.
 */
using System;
using ValraVan.UI.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Shared;

[Authorize]
public class GfMarkdown : ComponentBase
{
    [Parameter] public string? Content { get; set; }
    [Parameter] public int CollapsedHeightPx { get; set; } = 0;   // 0 = always expanded
    [Parameter] public int CollapseThresholdChars { get; set; } = 1200;

    private bool _expanded;
    private string? _renderedContent;
    /// <summary>
    /// Collapse needs both a positive height and a long enough body; with CollapsedHeightPx 300 and
    /// the default threshold 1200, a 1201-char body collapses but a 1200-char body does not.
    /// </summary>
    private bool _collapsible => CollapsedHeightPx > 0 && (Content?.Length ?? 0) > CollapseThresholdChars;
    private bool Collapsed => _collapsible && !_expanded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null or whitespace content renders nothing at all, not even the toggle button.
        if (string.IsNullOrWhiteSpace(Content))
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "gf-md " + (Collapsed ? "collapsed" : ""));
        // When not collapsed the value is null, which makes Blazor leave the style attribute out
        // entirely.
        builder.AddAttribute(2, "style", Collapsed ? $"max-height:{CollapsedHeightPx}px" : null);
        builder.AddContent(3, new MarkupString(GfMarkdownRenderer.ToHtml(Content)));
        builder.CloseElement();

        if (_collapsible)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "btn btn-sm ghost");
            builder.AddAttribute(6, "style", "margin-top:4px");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _expanded = !_expanded));
            // The label shows the full character count with thousands separators, e.g. 2500
            // characters reads "Show more (2,500 chars)".
            builder.AddContent(8, _expanded ? "Show less" : $"Show more ({Content.Length:N0} chars)");
            builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        // Reset the collapse state whenever a new (different) body is passed in.
        if (!string.Equals(Content, _renderedContent, StringComparison.Ordinal))
        {
            _renderedContent = Content;
            _expanded = false;
        }
    }
}
