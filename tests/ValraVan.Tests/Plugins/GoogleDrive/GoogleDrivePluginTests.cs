/*
 * Tests the Google Drive plugin against an in-process handler that answers for the Drive HTTP API.
 * DriveApi is both the HttpClient factory and the message handler, so every request the plugin or
 * the client factory sends is recorded in Sent and answered by the test's route function. The
 * plugin tests go through GoogleDrivePlugin.ExecuteAsync and check the URL, header and query
 * together with the mapped result or error code. The last test runs the command path instead:
 * GDriveCommandResolver builds the command, GDriveClientFactory gets its token from
 * DriveCredentials, and GDriveExportHandler fills the response.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.GoogleDrive;
using ValraVan.Plugin.GoogleDrive.Commands;
using ValraVan.Plugin.GoogleDrive.Handlers;

namespace ValraVan.Tests.Plugins.GoogleDrive;

/// <summary>Answers Drive calls from a route function and keeps every request.</summary>
internal sealed class DriveApi(Func<HttpRequestMessage, HttpResponseMessage> route) : HttpMessageHandler, IHttpClientFactory
{
    /// <summary>
    /// Holds requests in the order they were sent. A request is added before routing, so one whose
    /// route throws is still counted.
    /// </summary>
    public List<HttpRequestMessage> Sent { get; } = [];
    /// <summary>
    /// With disposeHandler false, disposing a created client leaves the shared handler, and so
    /// Sent, usable.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Sent.Add(request);
        return Task.FromResult(route(request));
    }

    /// <summary>
    /// The body need not be JSON; the size test sends plain text and sets its own Content-Length.
    /// </summary>
    public static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(body) };
}

/// <summary>Hands out one fixed Drive credential document.</summary>
internal sealed class DriveCredentials(GoogleDriveCredentials creds) : IUserCredentialResolver
{
    /// <summary>
    /// Returns the configured credentials only for the plugin name gdrive and a new empty T for any
    /// other name. The cast assumes T is GoogleDriveCredentials whenever the name is gdrive.
    /// </summary>
    public Task<T> GetAsync<T>(ScopeContext context, string pluginName, CancellationToken ct = default) where T : class, new()
        => Task.FromResult(pluginName == "gdrive" ? (T)(object)creds : new T());
    public Task SetAsync<T>(ScopeContext context, string pluginName, T credentials, CancellationToken ct = default) where T : class => Task.CompletedTask;
    public Task DeleteAsync(ScopeContext context, string pluginName, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Every plugin reports credentials as present and gdrive is the only one listed; writes,
    /// deletes and cache invalidation do nothing.
    /// </summary>
    public Task<bool> ExistsAsync(ScopeContext context, string pluginName, CancellationToken ct = default) => Task.FromResult(true);
    public Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(ScopeContext context, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>(["gdrive"]);
    public void InvalidateCache(ScopeContext context, string pluginName) { }
    public void InvalidateUserCache(ScopeContext context) { }
}

public class GoogleDrivePluginTests
{
    private static readonly ScopeContext User = ScopeContext.FromAuthenticated("u1", "t1");

    /// <summary>
    /// ApiBaseUrl points the plugin at a test host, so every expected URL below starts with that
    /// base.
    /// </summary>
    private static GoogleDrivePlugin Plugin(DriveApi api)
        => new(api, Options.Create(new GoogleDrivePluginOptions { ApiBaseUrl = "https://drive.test" }), NullLogger<GoogleDrivePlugin>.Instance);

    /// <summary>
    /// Credentials default to a document with access token tok, which becomes the Bearer header.
    /// Passing null leaves ResolvedCredentials null.
    /// </summary>
    private static PluginRequest Request(PluginOperation op, string parameters, string? credentials = """{"accessToken":"tok"}""") => new()
    {
        Operation = op,
        Parameters = JsonDocument.Parse(parameters),
        Context = User,
        ResolvedCredentials = credentials is null ? null : JsonDocument.Parse(credentials),
    };

    [Fact]
    public async Task Search_sends_an_escaped_drive_query_and_maps_the_page()
    {
        // The route answers every request with two files and a next page token.
        var api = new DriveApi(_ => DriveApi.Json("""{"files":[{"id":"a"},{"id":"b"}],"nextPageToken":"n2"}"""));

        var result = await Plugin(api).ExecuteAsync(Request(PluginOperation.Search, """{"q":"O'Neil","mimeType":"application/pdf","pageSize":5}"""));

        var sent = Assert.Single(api.Sent);
        Assert.Equal("https://drive.test/drive/v3/files", sent.RequestUri!.GetLeftPart(UriPartial.Path));
        Assert.Equal("Bearer tok", sent.Headers.Authorization!.ToString());
        // Unescaping first makes the check independent of how the query string was
        // percent-encoded.
        var query = Uri.UnescapeDataString(sent.RequestUri.Query);
        // The apostrophe in the search term is escaped with a backslash inside the quoted fullText
        // term. The mime type filter is joined with and, and pageSize 5 passes through.
        Assert.Contains(@"q=fullText contains 'O\'Neil' and mimeType='application/pdf'&pageSize=5", query);
        Assert.True(result.Success);
        Assert.Equal(PluginResultType.Collection, result.Type);
        Assert.Equal(["a", "b"], result.Items!.Select(d => d.RootElement.GetProperty("id").GetString()));
        Assert.Equal("n2", result.NextPageToken);
        // HasMore follows from the presence of nextPageToken n2.
        Assert.True(result.HasMore);
        Assert.Equal("gdrive", result.PluginName);
        Assert.Equal(PluginOperation.Search, result.Operation);
    }

    [Fact]
    public async Task List_without_folder_lists_the_root_without_trash()
    {
        var api = new DriveApi(_ => DriveApi.Json("""{"files":[]}"""));

        var result = await Plugin(api).ExecuteAsync(Request(PluginOperation.List, "{}"));

        var query = Uri.UnescapeDataString(Assert.Single(api.Sent).RequestUri!.Query);
        // With no folder given, the query lists children of root and leaves out trashed files.
        // Page size 20 is used because none was given.
        Assert.Contains("q='root' in parents and trashed = false&pageSize=20", query);
        Assert.Contains("orderBy=folder,name", query);
        Assert.True(result.Success);
        // The answer has no nextPageToken, so HasMore is false.
        Assert.False(result.HasMore);
    }

    /// <summary>
    /// Missing credentials and credentials holding only a refresh token both count as not
    /// configured. An action of delete is unknown, and a search without q is missing its parameter.
    /// </summary>
    [Theory]
    [InlineData(null, """{"q":"x"}""", "CREDENTIALS_NOT_CONFIGURED")]
    [InlineData("""{"refreshToken":"r"}""", """{"q":"x"}""", "CREDENTIALS_NOT_CONFIGURED")]
    [InlineData("""{"accessToken":"tok"}""", """{"action":"delete"}""", "UNKNOWN_ACTION")]
    [InlineData("""{"accessToken":"tok"}""", "{}", "MISSING_PARAMETER")]
    public async Task Refused_requests_fail_with_their_code_before_any_call(string? credentials, string parameters, string code)
    {
        // The route throws if it is reached, and Sent stays empty only if no request was sent, so
        // each refusal must happen before any HTTP call.
        var api = new DriveApi(_ => throw new InvalidOperationException("no call expected"));

        var result = await Plugin(api).ExecuteAsync(Request(PluginOperation.Search, parameters, credentials));

        Assert.False(result.Success);
        Assert.Equal(code, result.ErrorCode);
        Assert.Empty(api.Sent);
    }

    [Fact]
    public async Task Api_error_carries_status_and_drive_message()
    {
        // A 404 whose body carries Drive's error object. The plugin's error text joins the status
        // code with error.message.
        var api = new DriveApi(_ => DriveApi.Json("""{"error":{"code":404,"message":"File not found: x"}}""", HttpStatusCode.NotFound));

        var result = await Plugin(api).ExecuteAsync(Request(PluginOperation.Read, """{"fileId":"x"}"""));

        Assert.Equal("GDRIVE_ERROR", result.ErrorCode);
        Assert.Equal("Google Drive API 404: File not found: x", result.Error);
    }

    [Fact]
    public async Task Read_content_refuses_a_file_declared_over_5MB()
    {
        var api = new DriveApi(_ =>
        {
            var resp = DriveApi.Json("small");
            // The declared length is 6 MiB (6,291,456 bytes) while the body is five characters.
            // The refusal must therefore come from the Content-Length header being over the 5 MB
            // limit, not from reading the body.
            resp.Content.Headers.ContentLength = 6 * 1024 * 1024;
            return resp;
        });

        var result = await Plugin(api).ExecuteAsync(Request(PluginOperation.Read, """{"action":"read_content","fileId":"big"}"""));

        Assert.Equal("FILE_TOO_LARGE", result.ErrorCode);
        // alt=media shows that read_content asked for the file's bytes rather than its metadata.
        Assert.Contains("alt=media", api.Sent[0].RequestUri!.Query);
    }

    [Fact]
    public async Task Export_handler_cuts_content_at_50000_chars_and_keeps_full_length()
    {
        // 50,001 characters, one over the 50,000 limit.
        var api = new DriveApi(_ => DriveApi.Json(new string('x', 50_001)));
        var clients = new GDriveClientFactory(api, new DriveCredentials(new GoogleDriveCredentials { AccessToken = "tok" }),
            Options.Create(new GoogleDrivePluginOptions { ApiBaseUrl = "https://drive.test" }), NullLogger<GDriveClientFactory>.Instance);
        // The resolver builds the command from the action name and its JSON arguments. The cast
        // assumes export yields a GDriveExportCommand.
        var command = (GDriveExportCommand)new GDriveCommandResolver().TryCreate("export", JsonDocument.Parse("""{"fileId":"doc1"}""").RootElement, User)!;

        await new GDriveExportHandler(clients).HandleAsync(command, default);

        // Export asks Drive for plain text, with the slash in text/plain percent-encoded as %2F.
        Assert.Equal("/drive/v3/files/doc1/export?mimeType=text%2Fplain", api.Sent[0].RequestUri!.PathAndQuery);
        Assert.True(command.Response!.Truncated);
        // ContentLength keeps the original 50,001 even though Content is cut at 50,000 and ends
        // with the truncation marker.
        Assert.Equal(50_001, command.Response.ContentLength);
        Assert.EndsWith("\n...(truncated)", command.Response.Content);
        // An action the resolver does not know yields null rather than a command.
        Assert.Null(new GDriveCommandResolver().TryCreate("delete", JsonDocument.Parse("{}").RootElement, User));
    }
}
