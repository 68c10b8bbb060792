/*
 * Shared fakes for the mail plugin tests. MailApi serves as both the HTTP handler and the client
 * factory: it records each request with its body text, then answers from a route function.
 * CredentialDocs stores each plugin's credentials as a JSON string and deserializes them into
 * whatever type is asked for. Tests can therefore write legacy document shapes directly and read
 * back what handlers saved. The Mail helpers supply a user context, a wired MailClientFactory and
 * a connection.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Mail;
using ValraVan.Plugin.Mail.Handlers;

namespace ValraVan.Tests.Plugins.Mail;

/// <summary>Answers mail API calls from a route function and keeps every request with its body.</summary>
internal sealed class MailApi(Func<HttpRequestMessage, (HttpStatusCode, string)> route) : HttpMessageHandler, IHttpClientFactory
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    /// <summary>
    /// disposeHandler is false, so disposing a created client leaves this shared handler and its
    /// Sent list intact.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read as text before routing. A request with no content is recorded with an
        // empty string.
        Sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        var (status, body) = route(request);
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }
}

/// <summary>Keeps each plugin's credential document as JSON, read back in whatever shape is asked.</summary>
internal sealed class CredentialDocs : IUserCredentialResolver
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading. This is why raw
    /// documents such as the legacy "accessToken" shape deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public Dictionary<string, string> Docs { get; } = [];

    /// <summary>
    /// A plugin with no stored document yields a new empty T, not null.
    /// </summary>
    public Task<T> GetAsync<T>(ScopeContext context, string pluginName, CancellationToken ct = default) where T : class, new()
        => Task.FromResult(Docs.TryGetValue(pluginName, out var json) ? JsonSerializer.Deserialize<T>(json, Json)! : new T());

    public Task SetAsync<T>(ScopeContext context, string pluginName, T credentials, CancellationToken ct = default) where T : class
    {
        // Each save replaces the plugin's whole document.
        Docs[pluginName] = JsonSerializer.Serialize(credentials, Json);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Delete leaves Docs unchanged, while ExistsAsync and the listing reflect whatever Docs holds.
    /// </summary>
    public Task DeleteAsync(ScopeContext context, string pluginName, CancellationToken ct = default) => Task.CompletedTask;
    public Task<bool> ExistsAsync(ScopeContext context, string pluginName, CancellationToken ct = default) => Task.FromResult(Docs.ContainsKey(pluginName));
    public Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(ScopeContext context, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([.. Docs.Keys]);
    public void InvalidateCache(ScopeContext context, string pluginName) { }
    public void InvalidateUserCache(ScopeContext context) { }

    /// <summary>
    /// Builds one "mail" document with each connection keyed by its name. With duplicate names, the
    /// last one wins.
    /// </summary>
    public static CredentialDocs With(params (string Name, MailConnection Connection)[] connections)
    {
        var docs = new CredentialDocs();
        var doc = new MailConnectionCredentials();
        foreach (var (name, connection) in connections) doc.Connections[name] = connection;
        docs.Docs["mail"] = JsonSerializer.Serialize(doc, Json);
        return docs;
    }

    /// <summary>
    /// Deserializes afresh on each read, so tests see what handlers last saved. It throws if no
    /// "mail" document exists.
    /// </summary>
    public MailConnectionCredentials Mail => JsonSerializer.Deserialize<MailConnectionCredentials>(Docs["mail"], Json)!;
}

internal static class Mail
{
    public static readonly ScopeContext User = ScopeContext.FromAuthenticated("u1", "t1", "me@contoso.com");

    public static MailClientFactory Factory(MailApi api, CredentialDocs docs)
        => new(api, docs, Options.Create(new MailPluginOptions()), NullLogger<MailClientFactory>.Instance);

    /// <summary>
    /// By default this is a Microsoft connection with token "tok".
    /// </summary>
    public static MailConnection Account(string provider = "microsoft", string token = "tok")
        => new() { Provider = provider, AccessToken = token };
}
