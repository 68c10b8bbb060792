/*
 * Turns an aggregate key of the form KeyPrefix plus a conversation id into a snapshot of the whole
 * conversation. For Microsoft accounts it filters Graph messages by conversationId; for Gmail it
 * reads the thread endpoint. The messages are ordered by ReceivedAt: the oldest supplies the base
 * payload, and the newest supplies the preview, the latest-sender fields and the snapshot
 * metadata. Returns null for a key without the prefix, an empty id, or a thread with no messages.
 */
using System.Globalization;
using System.Text.Json;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.Mail.Arrival;
using ValraVan.Plugin.Mail.Handlers;

namespace ValraVan.Plugin.Mail.Inbox;

/// <summary>
/// Re-reads a mail conversation thread (<c>mail:{conversationId}</c>) from Microsoft Graph or
/// Gmail: the snapshot carries a <see cref="MailConversationPayload"/> built from the thread's
/// messages, newest last.
/// </summary>
public sealed class MailConversationFetcher(MailClientFactory clients) : IInboxAggregateRemoteFetcher
{
    public const string KeyPrefix = "mail:";
    /// <summary>
    /// Caps both the Graph $top and the Gmail Take. Reaching it is what sets CountIsPartial.
    /// </summary>
    private const int MaxMessages = 50;

    public string Source => "mail";

    public async Task<RemoteSnapshot?> FetchAsync(string aggregateKey, ScopeContext scope, CancellationToken ct)
    {
        // A key of another source, or an empty key, yields null instead of an exception.
        if (string.IsNullOrEmpty(aggregateKey) || !aggregateKey.StartsWith(KeyPrefix, StringComparison.Ordinal)) return null;
        var conversationId = aggregateKey[KeyPrefix.Length..];
        if (conversationId.Length == 0) return null;

        var target = await clients.CreateAsync(scope, ct: ct).ConfigureAwait(false);
        var messages = target.IsMicrosoft
            ? await GraphThreadAsync(target, conversationId, ct).ConfigureAwait(false)
            : await GmailThreadAsync(target, conversationId, ct).ConfigureAwait(false);
        if (messages.Count == 0) return null;

        // This is the same ordinal text ordering of timestamps the poller uses, so ordered[0] is
        // the oldest message and ordered[^1] the newest.
        var ordered = messages.OrderBy(m => m.ReceivedAt, StringComparer.Ordinal).ToList();
        var first = ordered[0];
        var latest = ordered[^1];
        var payload = MailConversationPayload.From(first) with
        {
            Participants = ordered.SelectMany(m => m.To.Concat(m.Cc).Append(m.From))
                .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            MessageCount = ordered.Count,
            CountIsPartial = ordered.Count >= MaxMessages,
            LatestFrom = string.IsNullOrWhiteSpace(latest.FromName) ? latest.From : latest.FromName,
            LatestAt = latest.ReceivedAt,
            Preview = latest.Preview,
            LatestBody = MailConversationPayload.BoundLatestBody(latest.Body),
        };

        return new RemoteSnapshot
        {
            Source = Source,
            Title = payload.Subject,
            Summary = latest.Preview ?? string.Empty,
            ContentJson = JsonDocument.Parse(payload.ToJson()),
            RemoteUpdatedAt = DateTime.TryParse(latest.ReceivedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ? at : null,
            RemoteVersion = latest.RemoteVersion ?? string.Empty,
            UnitOfWork = latest.Mailbox,
            SourceUrl = latest.WebLink ?? string.Empty,
        };
    }

    private static async Task<List<MailInboxPayload>> GraphThreadAsync(MailClientFactory.MailTarget target, string conversationId, CancellationToken ct)
    {
        // Single quotes are doubled for the OData string literal before the whole filter is
        // URL-escaped, so the id a'b becomes conversationId eq 'a''b'.
        var filter = Uri.EscapeDataString($"conversationId eq '{conversationId.Replace("'", "''")}'");
        using var response = await target.Client.GetAsync($"{target.Root}/messages?$filter={filter}&$top={MaxMessages}", ct).ConfigureAwait(false);
        await MailPlugin.EnsureSuccess(response, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var mailbox = MailboxOf(target.Root);
        return doc.RootElement.TryGetProperty("value", out var items)
            ? items.EnumerateArray().Select(m => MailInboxPayload.FromGraph(m, mailbox)).ToList()
            : [];
    }

    private async Task<List<MailInboxPayload>> GmailThreadAsync(MailClientFactory.MailTarget target, string threadId, CancellationToken ct)
    {
        using var response = await target.Client.GetAsync(
            $"{clients.GmailMe}/threads/{Uri.EscapeDataString(threadId)}?format=full", ct).ConfigureAwait(false);
        await MailPlugin.EnsureSuccess(response, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // A message without an id gets an empty string in its place, so the snapshot is built
        // instead of failing.
        return doc.RootElement.TryGetProperty("messages", out var items)
            ? items.EnumerateArray().Take(MaxMessages)
                .Select(m => MailInboxPayload.FromGmail(m, m.GetProperty("id").GetString() ?? string.Empty, "me")).ToList()
            : [];
    }

    /// <summary>The mailbox a Graph root addresses: <c>me</c>, or the user in <c>…/users/{mailbox}</c>.</summary>
    internal static string MailboxOf(string root)
    {
        var marker = root.IndexOf("/users/", StringComparison.Ordinal);
        return marker < 0 ? "me" : Uri.UnescapeDataString(root[(marker + "/users/".Length)..]);
    }
}
