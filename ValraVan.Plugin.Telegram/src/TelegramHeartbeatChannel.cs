/*
 * Connects heartbeat inbox items to a user's bound Telegram chat in both directions. PromptAsync
 * sends an item with four inline buttons. Each button's callback data is a verb code plus the item
 * id. HandleCallbackAsync reads that data back, loads the item in the binding's tenant/user scope,
 * and routes to run, defer, show or complete. Run picks an agent (the pin, else the first
 * available), sends the item through DispatchAsync over the bridge with the chat as reply address,
 * then resolves the item. TryHandleVerbAsync answers a few plain-text words with lists of open or
 * deferred items that carry the same buttons.
 */
using System.Text;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using StackExchange.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// The bidirectional Telegram half of the heartbeat: a <see cref="PromptAsync"/> sink (prompt the user with
/// Run/Complete/Defer/Show buttons when a heartbeat item is escalated), a bridge dispatcher, the inline-button
/// callback handler and the plain-text verbs ("what's outstanding", "stashed", "pin").
/// </summary>
public sealed class TelegramHeartbeatChannel : IUserActionPrompter, IUserAgentDispatcher
{
    // Callback data carries only the verb and the inbox item id (never the bot token); user/tenant come from the binding.
    public const string CbRun = "hbr";
    /// <summary>
    /// These codes are the case labels in HandleCallbackAsync, so they must stay distinct and
    /// short, because each is prefixed to a 32-character id in callback data.
    /// </summary>
    public const string CbDefer = "hbd";
    public const string CbShow = "hbs";
    public const string CbComplete = "hbc";

    /// <summary>
    /// Maps a (user, tenant) pair to its chat; a null binding means the user has no chat and every
    /// path here stops early.
    /// </summary>
    private readonly ITelegramBindingStore _bindings;
    /// <summary>
    /// Per-user runtime config: IsConfigured gates sending, and BotToken is the token every
    /// outgoing message is sent with.
    /// </summary>
    private readonly ITelegramRuntimeConfig _runtime;
    private readonly ITelegramClient _client;
    private readonly IBridgeGateway _bridge;
    // The inbox service is scoped (it publishes through the scoped publisher), and this channel is a
    // singleton, so each use of it runs in a scope of its own.
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Holds the agent pinned per tenant and user; read by the Run button and the "pin" verb.
    /// </summary>
    private readonly IUserBridgePinStore _pinStore;
    private readonly IAgentRegistry _agents;
    private readonly IDatabase _redis;
    /// <summary>
    /// Resolves which focus key a background dispatch should carry for a given chat.
    /// </summary>
    private readonly IChannelFocusResolver _channelFocus;
    private readonly ILogger<TelegramHeartbeatChannel> _logger;

    public TelegramHeartbeatChannel(ITelegramBindingStore bindings, ITelegramRuntimeConfig runtime,
        ITelegramClient client, IBridgeGateway bridge, IServiceScopeFactory scopes,
        IUserBridgePinStore pinStore, IAgentRegistry agents,
        IConnectionMultiplexer redis,
        IChannelFocusResolver channelFocus, ILogger<TelegramHeartbeatChannel> logger)
    {
        _bindings = bindings; _runtime = runtime; _client = client;
        _bridge = bridge; _scopes = scopes;
        _pinStore = pinStore; _agents = agents;
        _redis = redis.GetDatabase();
        _channelFocus = channelFocus;
        _logger = logger;
    }

    /// <summary>
    /// Opens a fresh async scope per call and awaits the delegate inside it, so the inbox service
    /// is still alive while the call runs and is disposed right after. Any value returned must not
    /// depend on the service after that.
    /// </summary>
    private async Task<T> Inbox<T>(Func<IInboxService, Task<T>> use)
    {
        await using var scope = _scopes.CreateAsyncScope();
        return await use(scope.ServiceProvider.GetRequiredService<IInboxService>());
    }

    /// <summary>
    /// Returns silently when the user has no binding or no configured bot. A failed send is only
    /// logged, never thrown, so the caller cannot see it. For the header, DispatchFailed wins over
    /// the tier: DispatchFailed=true with tier "escalate" still shows the auto-dispatch warning.
    /// The tier check ignores case, so "ESCALATE" escalates, and any other tier gets the heads-up
    /// line.
    /// </summary>
    public async Task PromptAsync(UserActionPrompt prompt, CancellationToken ct = default)
    {
        var binding = await _bindings.GetAsync(prompt.UserId, prompt.TenantId, ct);
        if (binding is null)
        {
            _logger.LogDebug("Heartbeat prompt skipped — user {User}/{Tenant} has no Telegram binding (inbox {Item})",
                prompt.UserId, prompt.TenantId, prompt.InboxItemId);
            return;
        }
        var cfg = await _runtime.GetForUserAsync(prompt.UserId, prompt.TenantId, email: "", ct);
        if (!cfg.IsConfigured) return;

        var header = prompt.DispatchFailed ? "⚠️ Couldn't auto-dispatch — what should I do?"
                   : prompt.Tier.Equals("escalate", StringComparison.OrdinalIgnoreCase) ? "🚨 Escalation — needs your call"
                   : "📌 Heads-up — want me to handle it?";
        var sb = new StringBuilder(512);
        // Layout is header, blank line, title, then the optional summary and suggested action.
        // Each is capped by Truncate, so a 700-character summary becomes its first 600 characters
        // plus "…".
        sb.Append(header).Append("\n\n").Append(prompt.Title).Append('\n');
        if (!string.IsNullOrEmpty(prompt.Summary)) sb.Append(Truncate(prompt.Summary, 600)).Append('\n');
        if (!string.IsNullOrEmpty(prompt.SuggestedAction)) sb.Append("\nSuggested: ").Append(Truncate(prompt.SuggestedAction, 200)).Append('\n');

        // The "N" format gives 32 hex digits with no hyphens, so data such as "hbr:" plus the id
        // is 36 characters, inside Telegram's 64-byte callback data limit. HandleCallbackAsync
        // parses with the same "N" format.
        var id = prompt.InboxItemId.ToString("N");
        var kb = new InlineKeyboard(new[]
        {
            new[] { new InlineKeyboardButton("▶️ Run", $"{CbRun}:{id}"), new InlineKeyboardButton("✅ Complete", $"{CbComplete}:{id}") },
            new[] { new InlineKeyboardButton("⏸ Defer", $"{CbDefer}:{id}"), new InlineKeyboardButton("🔍 Show", $"{CbShow}:{id}") },
        });
        var ok = await _client.SendMessageWithKeyboardAsync(cfg.BotToken, binding.ChatId, sb.ToString(), kb, ct: ct);
        if (!ok) _logger.LogWarning("Heartbeat prompt delivery failed for inbox {Item} → chat {Chat}", prompt.InboxItemId, binding.ChatId);
    }

    /// <summary>The tenant's users with a bound chat — the receivers of a tenant-wide prompt.</summary>
    public async Task<IReadOnlyList<string>> ListSubscribedUsersAsync(string tenantId, CancellationToken ct = default)
    {
        var users = new List<string>();
        await foreach (var b in _bindings.GetByTenantAsync(tenantId, ct))
            if (!users.Contains(b.UserId, StringComparer.Ordinal)) users.Add(b.UserId);
        return users;
    }

    // ── Bridge dispatch (IUserAgentDispatcher) ──────────────────────────────────

    public async Task<UserDispatchResult> DispatchAsync(UserDispatchRequest req, CancellationToken ct = default)
    {
        var binding = await _bindings.GetAsync(req.UserId, req.TenantId, ct);
        if (binding is null) return UserDispatchResult.Failed("no telegram binding");
        try
        {
            var replyTo = TelegramChannel.ReplyAddress(binding.ChatId);
            // The heartbeat dispatch isn't user-driven (background) — resolve focus against a synthetic
            // ScopeContext so the chat's focus still applies.
            var focusScope = ScopeContext.FromAuthenticated(
                userId: req.UserId,
                tenantId: req.TenantId,
                callerChannel: ValraVan.Plugin.Abstractions.Consent.CallerChannel.Heartbeat);
            var focus = await _channelFocus.ResolveAsync(focusScope, TelegramChannel.For(binding.ChatId), ct);
            // The millisecond timestamp makes each run of the same item get a distinct request id,
            // e.g. "hb:" + 32 hex digits + ":" + milliseconds.
            var conversation = $"hb:{req.InboxItemId:N}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // replyTo is the chat's reply address, so the agent's answer comes back to the chat
            // the request came from.
            await _bridge.SendPromptAsync(req.AgentId, req.Prompt, focusKey: focus,
                requestId: conversation, replyTo: replyTo, ct: ct);
            return UserDispatchResult.Succeeded();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bridge dispatch failed for user {User}/{Tenant} agent {Agent} (inbox {Item})",
                req.UserId, req.TenantId, req.AgentId, req.InboxItemId);
            return UserDispatchResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// arg must be a GUID in exact "N" form; anything else is dropped with only a debug log and no
    /// reply. The scope comes from the binding, not the callback, so an id only resolves inside the
    /// tapping user's tenant and user. An unknown action falls through the switch with no reply.
    /// </summary>
    public async Task HandleCallbackAsync(string action, string arg, TelegramBinding binding, long chatId, CancellationToken ct)
    {
        if (!Guid.TryParseExact(arg, "N", out var itemId))
        {
            _logger.LogDebug("hb callback with malformed inbox id '{Arg}' from chat {Chat}", arg, chatId);
            return;
        }
        var scope = new ScopeContext { TenantId = binding.TenantId, UserId = binding.UserId };
        // The item is looked up before the config check, so the "couldn't find" reply relies on
        // SendPlainAsync's own config check.
        var item = await Inbox(i => i.GetByIdAsync(scope, itemId, ct));
        if (item is null)
        {
            await SendPlainAsync(binding, chatId, "Couldn't find that item — it may have been resolved already.", ct);
            return;
        }
        var cfg = await _runtime.GetForUserAsync(binding.UserId, binding.TenantId, email: "", ct);
        if (!cfg.IsConfigured) return;

        switch (action)
        {
            case CbRun:
                await HandleRunAsync(item, scope, binding, chatId, ct);
                break;
            case CbDefer:
                await HandleDeferAsync(item, scope, binding, chatId, ct);
                break;
            case CbShow:
                await HandleShowAsync(item, binding, chatId, ct);
                break;
            case CbComplete:
                await HandleCompleteAsync(item, scope, binding, chatId, ct);
                break;
        }
    }

    /// <summary>
    /// Mark the item complete (skip dispatch). The user tapped "✅ Complete" — no
    /// agent runs; the item is resolved as "completed".
    /// </summary>
    private async Task HandleCompleteAsync(InboxItem item, ScopeContext scope,
        TelegramBinding binding, long chatId, CancellationToken ct)
    {
        // item.Id is a string here; Guid.Parse throws FormatException if it is not a GUID.
        var result = await Inbox(i => i.ResolveAsync(scope, Guid.Parse(item.Id),
            new ResolveRequest { Resolution = "completed", Notes = "Completed from Telegram" }, ct));
        var reply = result.Success ? "✅ Marked complete." : $"Couldn't complete: {result.Error}";
        await SendPlainAsync(binding, chatId, reply, ct);
    }

    /// <summary>
    /// Order matters: choose an agent, confirm it exists and is online, dispatch, and only on
    /// success resolve the item. Each early exit tells the chat why and leaves the item unchanged.
    /// </summary>
    private async Task HandleRunAsync(InboxItem item, ScopeContext scope,
        TelegramBinding binding, long chatId, CancellationToken ct)
    {
        // Use the user's pinned agent; without a pin fall back to the first available one.
        var pinAgentId = await _pinStore.GetAsync(binding.TenantId, binding.UserId, ct);
        if (string.IsNullOrEmpty(pinAgentId))
        {
            // No pin — take the user's first available agent, else fail.
            var available = await _agents.GetAvailableAsync(binding.UserId, ct);
            // Only used when no pin is set; the first entry of the available list is taken as-is.
            pinAgentId = available.Count > 0 ? available[0].AgentId : null;
        }
        if (string.IsNullOrEmpty(pinAgentId))
        {
            await SendPlainAsync(binding, chatId,
                "No bridge available. Pin one in /fleet or bring an agent online and tap Run again.", ct);
            return;
        }
        // Both the pinned and the fallback agent pass this check, so a registry entry that is
        // missing or not Online stops the run.
        var pinned = await _agents.GetAsync(pinAgentId, ct);
        if (pinned is null || pinned.Status != AgentStatus.Online)
        {
            await SendPlainAsync(binding, chatId,
                $"Pinned agent {pinAgentId} is offline. Bring it online and tap Run again.", ct);
            return;
        }
        var prompt = BuildPromptFromItem(item);
        var result = await DispatchAsync(new UserDispatchRequest
        {
            TenantId = binding.TenantId,
            UserId = binding.UserId,
            AgentId = pinAgentId,
            InboxItemId = Guid.Parse(item.Id),
            Prompt = prompt,
        }, ct);
        // A resolve failure after a successful dispatch is only logged. The user is still told the
        // item was dispatched, and the item stays in the list.
        if (result.Ok)
        {
            // A user-confirmed run counts as actioned; resolving here removes the item from the active list.
            try
            {
                await Inbox(i => i.ResolveAsync(scope, Guid.Parse(item.Id),
                    new ResolveRequest { Resolution = "completed", Notes = "Auto-completed via Telegram Run → " + pinned.Name }, ct));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Telegram Run dispatched inbox {Item} OK but auto-complete failed", item.Id);
            }
            await SendPlainAsync(binding, chatId, $"▶️ Dispatched to {pinned.Name}. Reply will land here.", ct);
        }
        else
        {
            await SendPlainAsync(binding, chatId, $"⚠️ Couldn't dispatch: {result.Error}", ct);
        }
    }

    private async Task HandleDeferAsync(InboxItem item, ScopeContext scope,
        TelegramBinding binding, long chatId, CancellationToken ct)
    {
        // The item is deferred under the binding's scope; the service's Success/Error result picks
        // the reply text.
        var result = await Inbox(i => i.DeferAsync(scope, Guid.Parse(item.Id), "Deferred from Telegram", ct));
        var reply = result.Success ? "⏸ Deferred — hidden from your active list." : $"Couldn't defer: {result.Error}";
        await SendPlainAsync(binding, chatId, reply, ct);
    }

    /// <summary>
    /// Sends as plain text (parseMode null), so reserved formatting characters in the title or
    /// summary show up literally. Source falls back to "system", and the summary is capped at 1500
    /// characters.
    /// </summary>
    private async Task HandleShowAsync(InboxItem item, TelegramBinding binding, long chatId, CancellationToken ct)
    {
        // Reply with the item's own summary.
        var cfg = await _runtime.GetForUserAsync(binding.UserId, binding.TenantId, email: "", ct);
        var sb = new StringBuilder(800);
        sb.Append(item.Title).Append('\n');
        sb.Append("Source: ").Append(item.Source ?? "system").Append("\n\n");
        sb.Append(string.IsNullOrEmpty(item.Summary) ? "(no summary recorded)" : Truncate(item.Summary, 1500));
        await _client.SendMessageWithTokenAsync(cfg.BotToken, chatId, sb.ToString(), parseMode: null, ct: ct);
    }

    /// <summary>Build the dispatch prompt from an inbox item so the agent receives the item's
    /// source, title, summary, suggested operation and correlation id.</summary>
    private static string BuildPromptFromItem(InboxItem item)
    {
        // The agent prompt puts source and title first and omits empty optional lines. The summary
        // is passed whole, unlike the capped chat messages.
        var sb = new System.Text.StringBuilder(512);
        sb.Append("[Heartbeat — user-confirmed run]\n");
        sb.Append("Source: ").Append(item.Source ?? "system").Append('\n');
        sb.Append("Title: ").Append(item.Title).Append('\n');
        if (!string.IsNullOrEmpty(item.Summary)) sb.Append("Summary: ").Append(item.Summary).Append('\n');
        if (!string.IsNullOrEmpty(item.SuggestedOperation)) sb.Append("Suggested operation: ").Append(item.SuggestedOperation).Append('\n');
        if (!string.IsNullOrEmpty(item.CorrelationId)) sb.Append("Correlation: ").Append(item.CorrelationId).Append('\n');
        sb.Append("\nUser tapped Run. Act on this; reply concisely.");
        return sb.ToString();
    }

    /// <summary>
    /// Config is fetched on every send; without a configured bot the text is dropped silently.
    /// </summary>
    private async Task SendPlainAsync(TelegramBinding binding, long chatId, string text, CancellationToken ct)
    {
        var cfg = await _runtime.GetForUserAsync(binding.UserId, binding.TenantId, email: "", ct);
        if (!cfg.IsConfigured) return;
        await _client.SendMessageWithTokenAsync(cfg.BotToken, chatId, text, parseMode: null, ct: ct);
    }

    // ── Verbs ───────────────────────────────────────────────────────────────────

    /// <summary>
    /// Handle the heartbeat's plain-text verbs. Returns <c>true</c> if consumed as a heartbeat verb,
    /// <c>false</c> to let the normal prompt dispatch handle it.
    /// </summary>
    public async Task<bool> TryHandleVerbAsync(string text, TelegramBinding binding, long chatId, CancellationToken ct)
    {
        // Only an exact whole-message match counts, after trimming and lowercasing. " What's Open
        // " matches, but "what's open?" returns false and goes to normal prompt dispatch.
        switch (text.Trim().ToLowerInvariant())
        {
            case "open":
            case "outstanding":
            case "what's open":
            case "pending":
            case "whats open":
                await SendOutstandingSnapshotAsync(binding, chatId, ct);
                return true;

            case "stashed":
            case "snoozed":
            case "deferred":
                await SendDeferredSnapshotAsync(binding, chatId, ct);
                return true;

            case "pin":
                await ShowPinAsync(binding, chatId, ct);
                return true;

            default:
                return false;
        }
    }

    /// <summary>Shows the user's currently pinned agent (used by the Run action), or a hint to pin one if unset.</summary>
    private async Task ShowPinAsync(TelegramBinding binding, long chatId, CancellationToken ct)
    {
        // With no pin, the registry is not queried at all; otherwise the agent's details are
        // looked up for display.
        var pinAgentId = await _pinStore.GetAsync(binding.TenantId, binding.UserId, ct);
        var desc = string.IsNullOrEmpty(pinAgentId)
            ? "📌 No agent pinned. Pin one in /fleet to enable auto-dispatch."
            : await BuildPinDescription(pinAgentId, ct);
        await SendPlainAsync(binding, chatId, desc, ct);
    }

    private async Task<string> BuildPinDescription(string agentId, CancellationToken ct)
    {
        // A pin pointing at an agent missing from the registry still shows its raw id.
        // FriendlyName is preferred over Name, and any status other than Online is shown as
        // "offline".
        var agent = await _agents.GetAsync(agentId, ct);
        if (agent is null) return $"📌 Pinned: {agentId} (not found in registry — repin in /fleet)";
        var statusStr = agent.Status == AgentStatus.Online ? "online" : "offline";
        return $"📌 Pinned: {agent.FriendlyName ?? agent.Name} ({agent.Kind}, {statusStr})";
    }

    private async Task SendDeferredSnapshotAsync(TelegramBinding binding, long chatId, CancellationToken ct)
    {
        var scope = new ScopeContext { TenantId = binding.TenantId, UserId = binding.UserId };
        // Only items whose status is "deferred" are listed, in the order the service returns them.
        var items = await Inbox(i => i.ListAsync(scope, new InboxFilter { Status = "deferred" }, ct));
        var cfg = await _runtime.GetForUserAsync(binding.UserId, binding.TenantId, email: "", ct);
        if (!cfg.IsConfigured) return;
        if (items.Count == 0)
        {
            // Sending an empty keyboard keeps the same send method as the non-empty case.
            await _client.SendMessageWithKeyboardAsync(cfg.BotToken, chatId, "📭 Nothing stashed.",
                new InlineKeyboard(Array.Empty<IReadOnlyList<InlineKeyboardButton>>()), ct: ct);
            return;
        }
        // At most five items are shown. With 7 deferred items the header reads "⏸ Stashed (7,
        // showing top 5):" followed by five numbered lines.
        var top = items.Take(5).ToList();
        var sb = new StringBuilder(800);
        sb.Append("⏸ Stashed (").Append(items.Count);
        if (items.Count > 5) sb.Append($", showing top {5}");
        sb.Append("):\n");
        for (var i = 0; i < top.Count; i++)
        {
            var it = top[i];
            sb.Append('\n').Append(i + 1).Append(". ").Append(Truncate(it.Title, 80));
            if (!string.IsNullOrEmpty(it.Source)) sb.Append(" [").Append(it.Source).Append(']');
        }
        var rows = new List<IReadOnlyList<InlineKeyboardButton>>(top.Count);
        for (var i = 0; i < top.Count; i++)
        {
            // Re-parsing and formatting with "N" puts the id in the 32-digit form
            // HandleCallbackAsync expects, whatever form the service stored it in.
            var id = Guid.Parse(top[i].Id).ToString("N");
            // Stashed items get Run, Done and Show; Done is the Complete callback.
            rows.Add(new[]
            {
                new InlineKeyboardButton($"▶️ Run {i + 1}", $"{CbRun}:{id}"),
                new InlineKeyboardButton($"✅ Done {i + 1}", $"{CbComplete}:{id}"),
                new InlineKeyboardButton($"🔍 Show {i + 1}", $"{CbShow}:{id}"),
            });
        }
        await _client.SendMessageWithKeyboardAsync(cfg.BotToken, chatId, sb.ToString(), new InlineKeyboard(rows), ct: ct);
    }

    public async Task SendOutstandingSnapshotAsync(TelegramBinding binding, long chatId, CancellationToken ct)
    {
        var scope = new ScopeContext { TenantId = binding.TenantId, UserId = binding.UserId };
        // A null filter leaves the choice of listed items to the inbox service's default.
        var items = await Inbox(i => i.ListAsync(scope, null, ct));
        var cfg = await _runtime.GetForUserAsync(binding.UserId, binding.TenantId, email: "", ct);
        if (!cfg.IsConfigured) return;
        if (items.Count == 0)
        {
            await _client.SendMessageWithKeyboardAsync(cfg.BotToken, chatId, "✅ All caught up — no pending items.",
                new InlineKeyboard(Array.Empty<IReadOnlyList<InlineKeyboardButton>>()), ct: ct);
            return;
        }
        var top = items.Take(5).ToList();
        var sb = new StringBuilder(800);
        sb.Append("🔓 Unlocked. ");
        // Singular and plural differ: 1 item reads "1 pending item", 8 read "8 pending items
        // (showing top 5)".
        sb.Append(items.Count == 1 ? "1 pending item" : $"{items.Count} pending items");
        if (items.Count > 5) sb.Append($" (showing top {5})");
        sb.Append(":\n");
        for (var i = 0; i < top.Count; i++)
        {
            var it = top[i];
            sb.Append('\n').Append(i + 1).Append(". ");
            sb.Append(Truncate(it.Title, 80));
            if (!string.IsNullOrEmpty(it.Source)) sb.Append(" [").Append(it.Source).Append(']');
        }
        // Three actions per item, one row each.  Index-based labels (1..5) keep the ids
        // out of button text -- ids stay server-side and are referenced by callback token.
        var rows = new List<IReadOnlyList<InlineKeyboardButton>>(top.Count);
        for (var i = 0; i < top.Count; i++)
        {
            var id = Guid.Parse(top[i].Id).ToString("N");
            // Open items offer Defer in the middle slot, where the stashed list offers Done.
            rows.Add(new[]
            {
                new InlineKeyboardButton($"▶️ Run {i + 1}", $"{CbRun}:{id}"),
                new InlineKeyboardButton($"⏸ Defer {i + 1}", $"{CbDefer}:{id}"),
                new InlineKeyboardButton($"🔍 Show {i + 1}", $"{CbShow}:{id}"),
            });
        }
        await _client.SendMessageWithKeyboardAsync(cfg.BotToken, chatId, sb.ToString(), new InlineKeyboard(rows), ct: ct);
    }

    /// <summary>
    /// Cuts to max characters and appends "…", so the result can be max+1 long; an 81-character
    /// title with max 80 becomes 80 characters plus "…". s must not be null.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Backslash-escape characters reserved by Telegram MarkdownV2 so user/server-controlled text
    /// can't break the parser or inject formatting. The reserved set per Bot API docs:
    /// <c>_ * [ ] ( ) ~ \` &gt; # + - = | { } . !</c>.
    /// </summary>
    private static string Escape(string s)
    {
        // The extra 16 characters are only the builder's starting capacity; it grows if more
        // characters need a backslash.
        var sb = new StringBuilder(s.Length + 16);
        foreach (var c in s)
        {
            if ("_*[]()~`>#+-=|{}.!".IndexOf(c) >= 0) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
