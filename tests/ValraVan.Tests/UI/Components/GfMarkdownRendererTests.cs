/*
 * Checks that GfMarkdownRenderer.ToHtml removes javascript: links and raw script tags from
 * markdown while still emitting ordinary https links and pipe tables.
 */
using ValraVan.UI.Components.Rendering;

namespace ValraVan.Tests.UI.Components;

public class GfMarkdownRendererTests
{
    [Theory]
    [InlineData("[x](javascript:alert(1))", "javascript:")]
    [InlineData("<script>alert(1)</script>", "<script>")]
    public void Stored_markdown_cannot_inject_script(string markdown, string forbidden) =>
        Assert.DoesNotContain(forbidden, GfMarkdownRenderer.ToHtml(markdown));

    [Fact]
    public void Safe_links_and_tables_render()
    {
        // A link, a blank line, then a one-column table with a header, a separator and one row.
        var html = GfMarkdownRenderer.ToHtml("[docs](https://example.org)\n\n| a |\n|---|\n| 1 |");

        Assert.Contains("href=\"https://example.org\"", html);
        Assert.Contains("<table>", html);
    }
}
