/*
 * Tests inbox presenters, which turn a content type and a JSON payload into a view made of chips,
 * labelled fields and a body. A known content type uses its built-in spec, an unknown one falls
 * back to a generic view, and Render applies a hand-built PresenterSpec directly.
 */
using System.Text.Json;
using ValraVan.Inbox.Contracts;

namespace ValraVan.Tests.Inbox;

public class InboxPresentersTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Built_in_mail_presenter_renders_chips_list_and_date_fields_and_body()
    {
        var view = InboxPresenters.Present("mail.message.addressed", Json("""
            {"fromName":"Ann","from":"ann@x.org","to":["bob@x.org","cy@x.org"],"cc":[],
             "receivedAt":"2024-05-01T12:30:00+02:00","body":"Hi"}
            """));

        Assert.Equal(("mail.message.addressed", 3), (view.Presenter, view.Version));
        Assert.Equal(["Ann", "ann@x.org"], view.Chips.Select(c => c.Text));
        // List values are joined with ", ". A receivedAt of 12:30 at +02:00 is shown as 10:30 UTC,
        // and the empty cc list produces no field at all.
        Assert.Equal(["To: bob@x.org, cy@x.org", "Received: 2024-05-01 10:30 UTC"], view.Fields.Select(f => $"{f.Label}: {f.Value}"));
        Assert.Equal("Hi", view.Body);
    }

    [Fact]
    public void Field_specs_read_list_children_with_prefix_and_link_only_http_urls()
    {
        // People reads login from each list element and prefixes it with "@". The other fields
        // read title and take their link from a separate path.
        var spec = new PresenterSpec("test", 1, Array.Empty<ChipSpec>(), new[]
        {
            new FieldSpec("People", new[] { "people" }, FieldKind.List, ChildPath: "login", Prefix: "@"),
            new FieldSpec("Safe", new[] { "title" }, UrlPath: new[] { "url" }),
            new FieldSpec("Unsafe", new[] { "title" }, UrlPath: new[] { "bad" }),
            new FieldSpec("Missing", new[] { "nope" }),
        });

        var view = InboxPresenters.Render(spec, Json("""
            {"people":[{"login":"a"},{},{"login":"b"}],"title":"PR 1",
             "url":"https://example.org/pr/1","bad":"javascript:alert(1)"}
            """));

        // An element with no login is skipped. The https URL is linked, while the javascript: URL
        // leaves its field shown but unlinked. A field whose path is missing is left out entirely.
        Assert.Equal(
            ["People=@a, @b|", "Safe=PR 1|https://example.org/pr/1", "Unsafe=PR 1|"],
            view.Fields.Select(f => $"{f.Label}={f.Value}|{f.Url}"));
    }

    [Fact]
    public void Unknown_content_type_falls_back_to_the_generic_view()
    {
        var view = InboxPresenters.Present("custom.thing", Json("""{"body":"text","repo_name":"r","nested":{},"count":3}"""));

        Assert.Equal(InboxPresenters.GenericVersion, view.Version);
        Assert.Equal(InboxPresenters.GenericVersion, InboxPresenters.VersionFor("custom.thing"));
        Assert.Equal("text", view.Body);
        // The generic view uses body as the body and scalar top-level values as fields. The nested
        // object is skipped and the number is rendered as text.
        Assert.Equal(["r", "3"], view.Fields.Select(f => f.Value));
    }
}
