using System.IO;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace ValraVan.UI.Components.Rendering;

/// <summary>
/// Shared markdown → HTML renderer for the UI (scope A.5): Markdig, GFM tables + task
/// lists, autolinks, sup/sub + ins/del/mark emphasis extras. Safe by default: raw HTML is disabled
/// (<c>DisableHtml</c>) and link/autolink URLs are restricted to http/https/mailto.
/// </summary>
public static class GfMarkdownRenderer
{
    /// <summary>
    /// Built once and shared; the same pipeline must be passed to both Parse and Setup so extension
    /// renderers match the parsed syntax.
    /// </summary>
    private static readonly MarkdownPipeline s_pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseTaskLists()
        .UseAutoLinks()
        .UseEmphasisExtras() // sup/sub + ins/del/mark
        .DisableHtml() // never allow raw HTML from stored content
        .Build();

    private static readonly string[] s_allowedSchemes = ["http", "https", "mailto"];

    /// <summary>Renders markdown to an HTML fragment using the safe pipeline.</summary>
    public static string ToHtml(string content)
    {
        var document = Markdown.Parse(content, s_pipeline);
        // URLs are rewritten on the parsed tree before rendering, so a blocked scheme never
        // reaches the HTML.
        foreach (var descendant in document.Descendants())
        {
            if (descendant is LinkInline link)
            {
                if (!IsSafeUrl(link.Url))
                    link.Url = string.Empty;
            }
            else if (descendant is AutolinkInline autolink && !IsSafeUrl(autolink.Url))
            {
                autolink.Url = string.Empty;
            }
        }

        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        s_pipeline.Setup(renderer);
        renderer.Render(document);
        writer.Flush();
        return writer.ToString();
    }

    private static bool IsSafeUrl(string? url)
    {
        if (string.IsNullOrEmpty(url))
            return true;
        // No colon means no scheme, so relative paths and fragments are allowed.
        if (!url.Contains(':'))
            return true; // relative URL — no scheme
        // Anything with a colon that fails to parse as absolute is rejected, as is any scheme
        // outside the list, compared case-insensitively.
        return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
               s_allowedSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase);
    }
}
