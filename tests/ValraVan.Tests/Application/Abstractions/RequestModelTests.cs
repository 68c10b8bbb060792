/*
 * Checks small request and routing helpers: ExploreRequest's depth fallback, the alias properties
 * on RememberRequest and SimilarRequest, inbox routing-key building, and focus-key validation.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.Infrastructure.Messaging;
using ValraVan.Inbox.Contracts;

namespace ValraVan.Tests.Application.Abstractions;

public class RequestModelTests
{
    [Theory]
    [InlineData(null, "full", "full")]
    [InlineData("summary", "full", "summary")]
    [InlineData(null, null, null)]
    public void Explore_depth_falls_back_to_level(string? depth, string? level, string? expected)
        => Assert.Equal(expected, new ExploreRequest("f", Depth: depth, Level: level).Depth);

    [Fact]
    public void Remember_focus_and_similar_content_reach_the_names_handlers_read()
    {
        Assert.Equal("focus-1", new RememberRequest("k", "c", Focus: "focus-1").FocusId);
        Assert.Equal("query text", new SimilarRequest("query text").Query);
    }

    [Theory]
    [InlineData("Image-Generator", "Doc.Type", "inbox.image-generator.doc_type")]
    [InlineData(null, "a#b*c d", "inbox.unknown.a_b_c_d")]
    public void Inbox_routing_key_has_sanitized_segments(string? source, string contentType, string expected)
        => Assert.Equal(expected, InboxRoutingKeys.Build(new InboxItemEmitted { Source = source!, ContentType = contentType }));

    [Fact]
    public void Focus_key_with_a_trailing_line_feed_is_refused()
    {
        Assert.True(FocusKeyValidator.IsValid("team:alpha-1"));
        // The trailing "\n" must fail validation even though the key before it is valid.
        Assert.False(FocusKeyValidator.IsValid("team:alpha-1\n"));
    }
}
