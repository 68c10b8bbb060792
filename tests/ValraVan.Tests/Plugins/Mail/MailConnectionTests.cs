/*
 * Unit tests for the mail plugin. They cover validity and masking of mail connections,
 * MailCommandResolver defaults, MailPlugin searching and connection adding through a stub MailApi
 * that records what it sends, and MailConfigureProviderHandler validation against the in-memory
 * ProviderStore. No test needs a network or a database.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.Mail;
using ValraVan.Plugin.Mail.Commands;
using ValraVan.Plugin.Mail.Handlers;
using ValraVan.Plugin.SDK;

namespace ValraVan.Tests.Plugins.Mail;

public class MailConnectionTests
{
    /// <summary>
    /// Whitespace counts as absent. A non-blank access token alone is valid, a refresh token or a
    /// token source can stand in for a blank access token, and whitespace in both token fields is
    /// invalid.
    /// </summary>
    [Theory]
    [InlineData("tok", null, null, true)]
    [InlineData(" ", "refresh", null, true)]
    [InlineData("", null, "me", true)]
    [InlineData("  ", " ", null, false)]
    public void Connection_is_valid_with_a_token_or_a_token_source(string access, string? refresh, string? source, bool valid)
        => Assert.Equal(valid, new MailConnection { AccessToken = access, RefreshToken = refresh, TokenSource = source }.IsValid());

    [Fact]
    public void Masked_view_never_carries_tokens_and_one_valid_connection_is_enough()
    {
        // An empty document is invalid. After adding the valid "a" and the empty "b" it becomes
        // valid, so one valid connection is enough and an invalid one beside it does not spoil it.
        var doc = new MailConnectionCredentials();
        Assert.False(doc.IsValid());
        doc.Connections["a"] = new MailConnection { AccessToken = "secret-a", RefreshToken = "secret-r", Email = "a@x.com" };
        doc.Connections["b"] = new MailConnection();

        var masked = JsonSerializer.Serialize(doc.GetMaskedView());

        Assert.True(doc.IsValid());
        // Both tokens start with "secret", so checking the whole serialized JSON for that
        // substring proves neither token leaked, while the email stays visible.
        Assert.DoesNotContain("secret", masked);
        Assert.Contains("a@x.com", masked);
    }

    [Fact]
    public void Resolver_maps_parameters_with_their_defaults()
    {
        var resolver = new MailCommandResolver();
        JsonElement P(string json) => JsonDocument.Parse(json).RootElement;

        // With "{}" the list command gets folder "inbox", label "INBOX", top 20 and no connection.
        var list = Assert.IsType<MailListCommand>(resolver.TryCreate("list", P("{}"), Mail.User));
        Assert.Equal(("inbox", "INBOX", 20, null), (list.Folder, list.Label, list.Top, list.Connection));
        var reply = Assert.IsType<MailReplyCommand>(resolver.TryCreate("reply", P("""{"id":"m","body":"b","replyAll":true,"connection":"c"}"""), Mail.User));
        Assert.Equal(("m", true, "c"), (reply.Id, reply.ReplyAll, reply.Connection));
        // An unrecognised command name gives null rather than an exception.
        Assert.Null(resolver.TryCreate("forward", P("{}"), Mail.User));
    }

    [Fact]
    public async Task Plugin_builds_graph_search_and_reports_rule_failures()
    {
        // The stub answers every request with 200, one message and a nextLink. That link comes
        // back as NextPageToken "next" beside one item.
        var api = new MailApi(_ => (HttpStatusCode.OK, """{"value":[{"id":"1"}],"@odata.nextLink":"next"}"""));
        var plugin = new MailPlugin(api, Options.Create(new MailPluginOptions()), NullLogger<MailPlugin>.Instance);
        var creds = JsonDocument.Parse("""{"connections":{"work":{"provider":"microsoft","accessToken":"tok"}}}""");
        Task<PluginResult> Run(string parameters) => plugin.ExecuteAsync(new PluginRequest
        {
            Operation = PluginOperation.Discover, Parameters = JsonDocument.Parse(parameters), ResolvedCredentials = creds, Context = Mail.User,
        });

        var found = await Run("""{"q":"a b","top":5}""");
        Assert.True(found.Success);
        Assert.Equal(("next", 1), (found.NextPageToken, found.Items!.Count));
        // The query "a b" is wrapped in quotes and percent-encoded into $search as "%22a%20b%22",
        // "top":5 becomes $top=5, and a fixed $select list follows.
        Assert.Equal("https://graph.microsoft.com/v1.0/me/messages?$search=%22a%20b%22&$top=5&$select=subject,from,receivedDateTime,bodyPreview,isRead",
            Assert.Single(api.Sent).Request.RequestUri!.AbsoluteUri);

        // This call, and the two after it, are refused before any request is made: a missing
        // query, adding "work" when it already exists (with the action in upper case, so action
        // names match regardless of case), and an unknown action. Assert.Single afterwards
        // confirms that only the search request was sent.
        Assert.Equal(PluginErrorCodes.MissingParameter, (await Run("{}")).ErrorCode);
        Assert.Equal("CONNECTION_EXISTS", (await Run("""{"action":"ADD_CONNECTION","name":"work","provider":"google","accessToken":"t"}""")).ErrorCode);
        Assert.Equal("UNKNOWN_ACTION", (await Run("""{"action":"forward"}""")).ErrorCode);
        Assert.Single(api.Sent);
    }

    [Fact]
    public async Task Plugin_add_connection_is_saved_to_the_callers_document()
    {
        var docs = new CredentialDocs();
        // The credential store is passed as the fourth argument and no ResolvedCredentials are
        // set, so the added connection is checked in docs.Mail.
        var plugin = new MailPlugin(new MailApi(_ => (HttpStatusCode.OK, "{}")), Options.Create(new MailPluginOptions()), NullLogger<MailPlugin>.Instance, docs);

        var added = await plugin.ExecuteAsync(new PluginRequest
        {
            Operation = PluginOperation.Execute, Context = Mail.User,
            Parameters = JsonDocument.Parse("""{"action":"add_connection","name":"work","provider":"microsoft","accessToken":"tok"}"""),
        });

        Assert.True(added.Success);
        Assert.Equal("tok", Assert.Single(docs.Mail.Connections, c => c.Key == "work").Value.AccessToken);
    }

    /// <summary>
    /// Records each SetAsync call. ListAsync and GetAsync throw, so the handler under test must
    /// only write to the store.
    /// </summary>
    private sealed class ProviderStore : ITenantOAuthProviderStore
    {
        public List<(string Tenant, string Provider, TenantOAuthProvider Value)> Saved { get; } = [];
        public Task<IReadOnlyList<TenantOAuthProviderSummary>> ListAsync(string tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TenantOAuthProvider?> GetAsync(string tenantId, string provider, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SetAsync(string tenantId, string provider, TenantOAuthProvider value, CancellationToken ct = default)
        {
            Saved.Add((tenantId, provider, value));
            return Task.CompletedTask;
        }
        public Task DeleteAsync(string tenantId, string provider, CancellationToken ct = default) => Task.CompletedTask;
    }

    /// <summary>
    /// The first three rows each fail on one field. The last row pads and mixes case and is stored
    /// as tenant "t1", provider "microsoft", client id "id", a null secret (it was a single space)
    /// and a null tenant value.
    /// </summary>
    [Theory]
    [InlineData("yahoo", "id", "t1", "UNKNOWN_PROVIDER")]
    [InlineData("google", " ", "t1", "CLIENT_ID_REQUIRED")]
    [InlineData("google", "id", " ", "TENANT_REQUIRED")]
    [InlineData(" Microsoft ", " id ", "t1", null)]
    public async Task Provider_registration_is_validated_then_stored_normalised(string provider, string clientId, string tenant, string? code)
    {
        var store = new ProviderStore();
        var handler = new MailConfigureProviderHandler(store, Options.Create(new MailProviderSetupOptions { RedirectUri = "https://h/cb" }));
        var command = new MailConfigureProviderCommand
        {
            Provider = provider, ClientId = clientId, ClientSecret = " ", Context = new ScopeContext { UserId = "u1", TenantId = tenant },
        };

        // Captures any exception instead of letting it throw, so error rows and the success row
        // share the same assertions. An exception that is not a PluginException yields a null code
        // and fails the error rows.
        var error = await Record.ExceptionAsync(() => handler.HandleAsync(command, default));

        Assert.Equal(code, (error as PluginException)?.ErrorCode);
        if (code is null)
        {
            Assert.Equal(("t1", "microsoft", "id", null, null), (store.Saved[0].Tenant, store.Saved[0].Provider, store.Saved[0].Value.ClientId, store.Saved[0].Value.ClientSecret, store.Saved[0].Value.Tenant));
            Assert.Equal("https://h/cb", command.RedirectUri);
        }
        else Assert.Empty(store.Saved);
    }
}
