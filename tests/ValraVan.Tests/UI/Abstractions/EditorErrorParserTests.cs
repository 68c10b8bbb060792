/*
 * Checks EditorErrorParser, which splits a JSON error body into per-field messages for the fields
 * the editor knows and a single banner message for everything else, or a fallback.
 */
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.Tests.UI.Abstractions;

public class EditorErrorParserTests
{
    private static readonly IReadOnlySet<string> Known = new HashSet<string> { "name", "price" };

    [Fact]
    public void Known_fields_get_their_message_and_the_rest_goes_to_the_banner()
    {
        // A field is named by either attr or code. "other" is not in Known, so its message becomes
        // the banner, and the last entry has no message, so name keeps "Required.".
        using var doc = JsonDocument.Parse("""
            { "errors": [
                { "attr": "name", "message": "Required." },
                { "code": "price", "message": "Must be positive." },
                { "attr": "other", "message": "Conflict." },
                { "attr": "name" }
            ] }
            """);

        var set = EditorErrorParser.Parse(doc, Known, "fallback");

        Assert.Equal("Required.", set.FieldErrors["name"]);
        Assert.Equal("Must be positive.", set.FieldErrors["price"]);
        Assert.Equal("Conflict.", set.BannerMessage);
    }

    /// <summary>
    /// Rows: with no document the fallback is used; an empty list with no fallback gets the default
    /// text; a field message suppresses the banner even when a fallback is given.
    /// </summary>
    [Theory]
    [InlineData(null, "Detail line", "Detail line")]
    [InlineData("""{ "errors": [] }""", null, "Validation failed.")]
    [InlineData("""{ "errors": [ { "attr": "name", "message": "Required." } ] }""", "Detail line", null)]
    public void Banner_falls_back_only_when_no_field_message_was_found(string? json, string? fallback, string? banner)
    {
        using var doc = json is null ? null : JsonDocument.Parse(json);

        Assert.Equal(banner, EditorErrorParser.Parse(doc, Known, fallback).BannerMessage);
    }
}
