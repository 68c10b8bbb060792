/*
 * Tests the mail command handlers and the approval notifier against the MailApi and CredentialDocs
 * fakes. Covered are Gmail and Microsoft Graph replies, send and draft, validation error codes,
 * reading a legacy credential document, adding a shared mailbox, and approval mail. Gmail requests
 * carry the message as base64url raw MIME, which the Raw helper decodes back into a MimeMessage.
 * Graph requests are checked by URL, authorization header and JSON body.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MimeKit;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Plugin.Mail;
using ValraVan.Plugin.Mail.Commands;
using ValraVan.Plugin.Mail.Handlers;
using ValraVan.Plugin.SDK;

namespace ValraVan.Tests.Plugins.Mail;

public class MailHandlerTests
{
    /// <summary>
    /// Reads the "raw" field, first stepping into a nested "message" object when there is one, as
    /// in the draft body.
    /// </summary>
    private static MimeMessage Raw(string json)
    {
        var raw = JsonDocument.Parse(json).RootElement;
        if (raw.TryGetProperty("message", out var inner)) raw = inner;
        // Converts base64url to standard base64 by swapping '-' for '+' and '_' for '/'.
        var b64 = raw.GetProperty("raw").GetString()!.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. A length of 10 gets (4 - 2) % 4 = 2 '=' characters, and a
        // length of 8 gets none.
        return MimeMessage.Load(new MemoryStream(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='))));
    }

    [Fact]
    public async Task Gmail_reply_answers_reply_to_in_the_original_thread()
    {
        // The GET answers with metadata whose Reply-To header is lowercase. The send POST gets
        // "{}".
        var api = new MailApi(r => r.Method == HttpMethod.Get
            ? (HttpStatusCode.OK, """
              {"threadId":"t1","payload":{"headers":[{"name":"From","value":"ann@x.com"},{"name":"reply-to","value":"Team <team@x.com>"},
               {"name":"Subject","value":"Plan"},{"name":"Message-ID","value":"<orig@x>"},{"name":"References","value":"<a@x>"}]}}
              """)
            : (HttpStatusCode.OK, "{}"));
        // The id contains a slash to check that it is escaped as %2F in the metadata URL.
        var command = new MailReplyCommand { Id = "m/1", Body = "Yes", Context = Mail.User };

        await new MailReplyHandler(Mail.Factory(api, CredentialDocs.With(("me", Mail.Account("google"))))).HandleAsync(command, default);

        Assert.True(command.Success);
        // The first request fetches the original's metadata before anything is sent.
        Assert.StartsWith("https://www.googleapis.com/gmail/v1/users/me/messages/m%2F1?format=metadata", api.Sent[0].Request.RequestUri!.AbsoluteUri);
        var (send, body) = api.Sent[1];
        Assert.Equal("https://www.googleapis.com/gmail/v1/users/me/messages/send", send.RequestUri!.AbsoluteUri);
        // The original's threadId is carried into the send body so the reply stays in the thread.
        Assert.Equal("t1", JsonDocument.Parse(body).RootElement.GetProperty("threadId").GetString());
        var mime = Raw(body);
        // Reply-To is preferred over From, even though its header name differs in case.
        Assert.Equal("team@x.com", mime.To.Mailboxes.Single().Address);
        Assert.Equal(("Re: Plan", "orig@x"), (mime.Subject, mime.InReplyTo));
        // References become the original References followed by the original Message-ID.
        Assert.Equal(["a@x", "orig@x"], mime.References);
    }

    [Theory]
    [InlineData(false, "reply")]
    [InlineData(true, "replyAll")]
    public async Task Graph_reply_from_a_shared_mailbox_uses_the_mailbox_path_and_the_account_token(bool replyAll, string endpoint)
    {
        // Graph reply endpoints answer 202 with an empty body.
        var api = new MailApi(_ => (HttpStatusCode.Accepted, ""));
        // The shared mailbox holds no token of its own. Its TokenSource points at the "me"
        // connection, whose token must be sent.
        var docs = CredentialDocs.With(
            ("support@contoso.com", new() { Provider = "microsoft", Mailbox = "support@contoso.com", TokenSource = "me" }),
            ("me", Mail.Account(token: "member-token")));
        var command = new MailReplyCommand { Id = "m1", Body = "Thanks", ReplyAll = replyAll, Connection = "support@contoso.com", Context = Mail.User };

        await new MailReplyHandler(Mail.Factory(api, docs)).HandleAsync(command, default);

        var (request, body) = Assert.Single(api.Sent);
        // The mailbox address is escaped with %40, and ReplyAll selects the replyAll endpoint.
        Assert.Equal($"https://graph.microsoft.com/v1.0/users/support%40contoso.com/messages/m1/{endpoint}", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer member-token", request.Headers.Authorization!.ToString());
        // A Graph reply posts only the comment text, not MIME.
        Assert.Equal("""{"comment":"Thanks"}""", body);
    }

    [Fact]
    public async Task Gmail_send_and_draft_post_the_message_as_raw_mime()
    {
        // Both the send and the draft get {"id":"d1"} back.
        var api = new MailApi(_ => (HttpStatusCode.OK, """{"id":"d1"}"""));
        var factory = Mail.Factory(api, CredentialDocs.With(("me", Mail.Account("google"))));

        await new MailSendHandler(factory).HandleAsync(new MailSendCommand { To = "bob@x.com", Subject = "Hi", Body = "Text", Context = Mail.User }, default);
        var draft = new MailDraftCommand { To = "cat@x.com", Subject = "Later", Body = "Draft", Context = Mail.User };
        // The draft request is sent second, so it is Sent[1].
        await new MailDraftHandler(factory).HandleAsync(draft, default);

        Assert.Equal("https://www.googleapis.com/gmail/v1/users/me/messages/send", api.Sent[0].Request.RequestUri!.AbsoluteUri);
        Assert.Equal(("bob@x.com", "Hi"), (Raw(api.Sent[0].Body).To.Mailboxes.Single().Address, Raw(api.Sent[0].Body).Subject));
        Assert.Equal("https://www.googleapis.com/gmail/v1/users/me/drafts", api.Sent[1].Request.RequestUri!.AbsoluteUri);
        Assert.Equal("Draft", Raw(api.Sent[1].Body).TextBody.TrimEnd());
        // The draft command keeps the parsed API response.
        Assert.Equal("d1", draft.Response.RootElement.GetProperty("id").GetString());
    }

    [Fact]
    public async Task Reply_and_client_rules_fail_with_their_codes()
    {
        // Every request answers 404 with a Graph-style error object.
        var api = new MailApi(_ => (HttpStatusCode.NotFound, """{"error":{"message":"Item not found"}}"""));
        var reply = (string id, string? connection, CredentialDocs docs) => new MailReplyHandler(Mail.Factory(api, docs))
            .HandleAsync(new MailReplyCommand { Id = id, Body = "x", Connection = connection, Context = Mail.User }, default);

        // A whitespace id is rejected before any request is made.
        Assert.Equal("MESSAGE_ID_REQUIRED", (await Assert.ThrowsAsync<PluginException>(() => reply(" ", null, new CredentialDocs()))).ErrorCode);
        Assert.Empty(api.Sent);
        // With no "mail" document at all, the reply fails on credentials.
        Assert.Equal("CREDENTIALS_NOT_CONFIGURED", (await Assert.ThrowsAsync<PluginException>(() => reply("m", null, new CredentialDocs()))).ErrorCode);
        // The TokenSource "gone" names no connection.
        var orphan = CredentialDocs.With(("s@x.com", new() { Mailbox = "s@x.com", TokenSource = "gone" }));
        Assert.Equal("TOKEN_SOURCE_MISSING", (await Assert.ThrowsAsync<PluginException>(() => reply("m", "s@x.com", orphan))).ErrorCode);
        var failed = await Assert.ThrowsAsync<PluginException>(() => reply("m", null, CredentialDocs.With(("me", Mail.Account()))));
        // The message is built as "Mail API <status>: <error.message>".
        Assert.Equal(("MAIL_API_ERROR", "Mail API 404: Item not found"), (failed.ErrorCode, failed.Message));
    }

    [Fact]
    public async Task Legacy_single_credential_document_is_read_as_one_connection()
    {
        var docs = new CredentialDocs();
        // The legacy flat document holds one account's fields and is not wrapped in Connections.
        docs.Docs["mail"] = """{"accessToken":"old","email":"me@gmail.com","provider":"google","scopes":["gmail.send"]}""";

        // The legacy document is read as one connection named by its email, with its scopes mapped
        // to GrantedScopes.
        var doc = await Mail.Factory(new MailApi(_ => default), docs).GetConnectionCredentialsAsync(Mail.User, default);

        var (name, connection) = Assert.Single(doc.Connections);
        Assert.Equal(("me@gmail.com", "google", "old"), (name, connection.Provider, connection.AccessToken));
        Assert.Equal(["gmail.send"], connection.GrantedScopes);
    }

    [Fact]
    public async Task Shared_mailbox_is_checked_then_saved_against_its_account()
    {
        // The route reads this local through its closure, so the test can turn the API from 403 to
        // 200 partway through.
        var status = HttpStatusCode.Forbidden;
        var api = new MailApi(_ => (status, "{}"));
        var docs = CredentialDocs.With(("me", Mail.Account()));
        var add = (string address, string? account) => new MailAddSharedMailboxHandler(Mail.Factory(api, docs))
            .HandleAsync(new MailAddSharedMailboxCommand { Address = address, Account = account, Context = Mail.User }, default);

        // An address without '@' is refused.
        Assert.Equal("ADDRESS_REQUIRED", (await Assert.ThrowsAsync<PluginException>(() => add("support", null))).ErrorCode);
        // "other" names no existing account connection.
        Assert.Equal("ACCOUNT_NOT_FOUND", (await Assert.ThrowsAsync<PluginException>(() => add("s@contoso.com", "other"))).ErrorCode);
        // The inbox probe gets 403, so the mailbox is reported unreachable and nothing is saved.
        Assert.Equal("SHARED_MAILBOX_UNREACHABLE", (await Assert.ThrowsAsync<PluginException>(() => add("s@contoso.com", null))).ErrorCode);
        Assert.Equal("https://graph.microsoft.com/v1.0/users/s%40contoso.com/mailFolders/inbox", api.Sent[^1].Request.RequestUri!.AbsoluteUri);
        Assert.Single(docs.Mail.Connections);

        status = HttpStatusCode.OK;
        // The surrounding spaces are trimmed. The mailbox is saved with TokenSource "me", provider
        // microsoft and an empty access token.
        await add(" s@contoso.com ", "me");
        var saved = docs.Mail.Connections["s@contoso.com"];
        Assert.Equal(("me", "s@contoso.com", "microsoft", ""), (saved.TokenSource, saved.Mailbox, saved.Provider, saved.AccessToken));

        var remove = new MailRemoveConnectionHandler(Mail.Factory(api, docs));
        // Removing "me" is refused while the shared mailbox still borrows its token, so both
        // connections remain.
        var inUse = await Assert.ThrowsAsync<PluginException>(() => remove.HandleAsync(new MailRemoveConnectionCommand { Name = "me", Context = Mail.User }, default));
        Assert.Equal("CONNECTION_IN_USE", inUse.ErrorCode);
        Assert.Equal(2, docs.Mail.Connections.Count);
    }

    [Fact]
    public async Task Approval_is_mailed_to_an_email_approver_with_a_link_to_the_host()
    {
        var api = new MailApi(_ => (HttpStatusCode.Accepted, ""));
        var notifier = new MailApprovalNotifier(Mail.Factory(api, CredentialDocs.With(("me", Mail.Account()))),
            Options.Create(new TenantHostingOptions { PrimaryHostname = "acme.example.com" }), NullLogger<MailApprovalNotifier>.Instance);
        // RequestId contains a space to check that it appears as %20 in the approval link.
        ApprovalRequest Request(string user) => new()
        {
            RequestId = "r 1", UserId = user, TenantId = "t1", ChallengeId = "c", Prompt = "Deploy?", Action = "deploy",
            CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddHours(1),
        };

        // A UserId that is not an email address gets no mail, and delivery returns false.
        Assert.False(await notifier.DeliverAsync(Request("u1")));
        Assert.Empty(api.Sent);
        Assert.True(await notifier.DeliverAsync(Request("ann@x.com")));

        var (request, body) = Assert.Single(api.Sent);
        // The approval is sent through the account's own Graph sendMail endpoint.
        Assert.Equal("https://graph.microsoft.com/v1.0/me/sendMail", request.RequestUri!.AbsoluteUri);
        var message = JsonDocument.Parse(body).RootElement.GetProperty("message");
        Assert.Equal("ann@x.com", message.GetProperty("toRecipients")[0].GetProperty("emailAddress").GetProperty("address").GetString());
        // The link is built from PrimaryHostname with the escaped request id as the approval query
        // value.
        Assert.Contains("https://acme.example.com/inbox?approval=r%201", message.GetProperty("body").GetProperty("content").GetString());
    }
}
