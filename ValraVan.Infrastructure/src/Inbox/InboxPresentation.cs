using System.Text.Json;

using ValraVan.Inbox.Contracts;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// The presenter, applied where the content leaves the service.
///
/// <para>
/// Missing or empty content is presented as an empty object. Content that
/// cannot be parsed or shaped gives no view, only the presenter version.
/// </para>
/// </summary>
public static class InboxPresentation
{
    /// <param name="contentType">The content type whose presenter is used.</param>
    public static (string? ContentJson, int Version) Render(
        string? contentType, string? contentJson, IReadOnlyList<string>? tags = null)
    {
        var version = InboxPresenters.VersionFor(contentType);
        // Null or blank content becomes "{}", so the presenter always receives an object.
        var json = string.IsNullOrWhiteSpace(contentJson) ? "{}" : contentJson;

        try
        {
            // RootElement is invalid once the document is disposed, so the view must be serialized
            // inside this using.
            using var parsed = JsonDocument.Parse(json);

            var view = InboxPresenters.Present(contentType, parsed.RootElement, tags);

            return (JsonSerializer.Serialize(view, PresentedViewJson.Options), version);
        }
        catch (JsonException)
        {
            // Only JSON errors are absorbed. Any other exception from a presenter propagates.
            return (null, version); // unparsable: leave it to whoever owns it
        }
    }
}

/// <summary>
/// The wire shape of the view — web defaults, so camelCase.
/// </summary>
public static class PresentedViewJson
{
    /// <summary>
    /// One shared options instance lets the serializer reuse its cached type metadata.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
