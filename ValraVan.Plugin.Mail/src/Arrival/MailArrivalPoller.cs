/*
 * Runs as a hosted background loop. On each timer tick it walks a snapshot of registered mailboxes
 * and, for each one, opens a DI scope, fetches the newest inbox messages from Microsoft Graph or
 * Gmail, and emits an inbox item for every message it has not seen before that arrived at or after
 * the poller started. Each item's correlation and aggregate keys are
 * MailConversationFetcher.KeyPrefix plus the conversation id, which is the key that fetcher later
 * resolves to re-read the whole thread. A failure in one mailbox is logged and the others still
 * poll; only cancellation of the stopping token ends the loop.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Mail.Handlers;
using ValraVan.Plugin.Mail.Inbox;

namespace ValraVan.Plugin.Mail.Arrival;

/// <summary>
/// Polls each registered mailbox (<see cref="MailPollTargets"/>) every
/// <see cref="MailArrivalOptions.Interval"/> and files each mail that arrived since the poller
/// started as an inbox item (<c>mail.message</c>, threaded by conversation), at most
/// <see cref="MailArrivalOptions.MaxPerPoll"/> per mailbox and check. Seen ids are remembered in
/// process, so a message is filed once.
/// </summary>
public sealed class MailArrivalPoller : BackgroundService
{
    public const string ContentType = "mail.message";

    private readonly MailPollTargets _targets;
    private readonly IServiceScopeFactory _scopes;
    private readonly MailArrivalOptions _options;
    private readonly ILogger<MailArrivalPoller> _logger;
    /// <summary>
    /// Set once at construction. Messages received earlier are not filed, so mail already in the
    /// inbox at startup is skipped.
    /// </summary>
    private readonly DateTimeOffset _since = DateTimeOffset.UtcNow;
    /// <summary>
    /// Ids already filed, kept per tenant and user. The sets live only in memory, so after a
    /// restart only the new _since value keeps older mail from being filed again.
    /// </summary>
    private readonly ConcurrentDictionary<(string Tenant, string User), HashSet<string>> _seen = new();

    public MailArrivalPoller(MailPollTargets targets, IServiceScopeFactory scopes, IOptions<MailArrivalOptions> options, ILogger<MailArrivalPoller> logger)
    {
        _targets = targets;
        _scopes = scopes;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled) return;
        // A zero or negative interval falls back to one minute, because PeriodicTimer rejects
        // periods that are not positive. The first poll runs one full interval after start, not
        // immediately.
        using var timer = new PeriodicTimer(_options.Interval > TimeSpan.Zero ? _options.Interval : TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // The snapshot is taken on every tick, so a mailbox registered between ticks is
                // polled from the next tick on.
                foreach (var (tenantId, userId, email) in _targets.Snapshot())
                {
                    try
                    {
                        await PollAsync(tenantId, userId, email, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The exception is swallowed after logging so the remaining mailboxes in
                        // this tick still poll; cancellation is excluded so that shutdown is not
                        // reported as a failure.
                        _logger.LogWarning(ex, "Mail poll for {User} in {Tenant} failed", userId, tenantId);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Files the new mail of one mailbox; returns how many items were emitted.</summary>
    public async Task<int> PollAsync(string tenantId, string userId, string email, CancellationToken ct)
    {
        // A fresh scope per mailbox means the scoped client factory and inbox producer are
        // disposed after each poll.
        await using var scope = _scopes.CreateAsyncScope();
        var clients = scope.ServiceProvider.GetRequiredService<MailClientFactory>();
        var inbox = scope.ServiceProvider.GetRequiredService<IInboxProducer>();
        var context = ScopeContext.FromAuthenticated(userId, tenantId, email);

        var target = await clients.CreateAsync(context, ct: ct).ConfigureAwait(false);
        var messages = target.IsMicrosoft
            ? await GraphLatestAsync(target, ct).ConfigureAwait(false)
            : await GmailLatestAsync(target, clients.GmailMe, ct).ConfigureAwait(false);

        var seen = _seen.GetOrAdd((tenantId, userId), _ => []);
        var emitted = 0;
        // ReceivedAt is compared as text. ISO-8601 timestamps in the same offset sort
        // chronologically that way, so items are filed oldest first.
        foreach (var message in messages.OrderBy(m => m.ReceivedAt, StringComparer.Ordinal))
        {
            // seen.Add runs last, so an id is recorded only once the message has an id and passes
            // the start-time check; a duplicate makes Add return false.
            if (string.IsNullOrEmpty(message.Id) || !IsNew(message) || !seen.Add(message.Id)) continue;
            // Without a conversation id the message id stands in, so such a message forms a
            // one-message thread.
            var thread = message.ConversationId ?? message.Id;
            await inbox.EmitAsync(context, new InboxItemDraft
            {
                Title = string.IsNullOrWhiteSpace(message.Subject) ? "(no subject)" : message.Subject,
                Summary = message.Preview ?? string.Empty,
                ContentType = ContentType,
                ContentJson = message.ToJson(),
                Priority = message.AddressedToMe ? "medium" : "low",
                Source = "mail",
                SourceId = message.Id,
                SourceUrl = message.WebLink,
                CorrelationId = MailConversationFetcher.KeyPrefix + thread,
                AggregateKey = MailConversationFetcher.KeyPrefix + thread,
                UnitOfWork = message.Mailbox,
                RemoteVersion = message.RemoteVersion,
            }, ct).ConfigureAwait(false);
            emitted++;
        }

        if (emitted > 0) _logger.LogInformation("Mail poll for {User}: {Count} new message(s) filed", userId, emitted);
        return emitted;
    }

    /// <summary>
    /// A missing or unparseable ReceivedAt counts as new, which leaves the seen set as the only
    /// guard against filing that message twice.
    /// </summary>
    private bool IsNew(MailInboxPayload message)
        => !DateTimeOffset.TryParse(message.ReceivedAt, out var received) || received >= _since;

    private async Task<List<MailInboxPayload>> GraphLatestAsync(MailClientFactory.MailTarget target, CancellationToken ct)
    {
        // Only the newest MaxPerPoll inbox messages are requested. With MaxPerPoll 25 and 30
        // arrivals in one interval, the 5 oldest are not returned by this poll, and later polls
        // see only newer ones.
        using var response = await target.Client.GetAsync(
            $"{target.Root}/mailFolders/inbox/messages?$top={_options.MaxPerPoll}&$orderby=receivedDateTime desc", ct).ConfigureAwait(false);
        await MailPlugin.EnsureSuccess(response, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var mailbox = MailConversationFetcher.MailboxOf(target.Root);
        return doc.RootElement.TryGetProperty("value", out var items)
            ? items.EnumerateArray().Select(m => MailInboxPayload.FromGraph(m, mailbox)).ToList()
            : [];
    }

    private async Task<List<MailInboxPayload>> GmailLatestAsync(MailClientFactory.MailTarget target, string gmail, CancellationToken ct)
    {
        // The Gmail list call returns only message ids. Each message is then fetched in full with
        // its own request, so one poll costs up to MaxPerPoll + 1 calls.
        using var list = await target.Client.GetAsync(
            $"{gmail}/messages?labelIds=INBOX&maxResults={_options.MaxPerPoll}", ct).ConfigureAwait(false);
        await MailPlugin.EnsureSuccess(list, ct).ConfigureAwait(false);
        using var ids = JsonDocument.Parse(await list.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var result = new List<MailInboxPayload>();
        // A list response without a messages property means the inbox is empty, and no further
        // requests are made.
        if (!ids.RootElement.TryGetProperty("messages", out var refs)) return result;
        foreach (var id in refs.EnumerateArray().Select(r => r.GetProperty("id").GetString()).OfType<string>())
        {
            using var one = await target.Client.GetAsync(
                $"{gmail}/messages/{Uri.EscapeDataString(id)}?format=full", ct).ConfigureAwait(false);
            await MailPlugin.EnsureSuccess(one, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(await one.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            result.Add(MailInboxPayload.FromGmail(doc.RootElement, id, "me"));
        }

        return result;
    }
}
