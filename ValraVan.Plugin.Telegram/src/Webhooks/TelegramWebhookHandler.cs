using Dispatch.IO;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Services;
using ValraVan.Plugin.Abstractions.Webhooks;
using ValraVan.Webhook.Contracts;
using ValraVan.Identity.Abstractions;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace ValraVan.Plugin.Telegram.Webhooks;

/// <summary>
/// Inbound webhook handler — receives updates from the Telegram Bot API and
/// dispatches to the right per-chat workflow.
///
/// Verbs handled today:
///   - A bind code matching an <see cref="IBindCodeStore"/> code → persist
///     <see cref="TelegramBinding"/> mapping the chat to the user/tenant
///     that minted the code.
///   - A bind code that doesn't match → friendly bounce with bind instructions.
///   - Anything else from a bound chat → dispatched to that user's default
///     agent via <see cref="IBridgeGateway"/> (see <see cref="ResolveDefaultAgentAsync"/> for
///     how the agent is resolved). Non-private and unbound chats are dropped.
///
/// Telegram retries if our endpoint doesn't return 2xx, so handler failures
/// never propagate from <see cref="HandleAsync"/>; any bind-code or user-facing
/// refusal is routed back as a Telegram message instead of a webhook-level
/// failure. Only a transient Redis failure is rethrown, so the bus redelivers.
/// </summary>
public sealed class TelegramWebhookHandler : IPluginWebhookHandler
{
    public string PluginKey => "telegram";

    private readonly TelegramOptions _options;
    private readonly IBindCodeStore _bindCodes;
    private readonly ITelegramBindingStore _bindings;
    private readonly ITelegramClient _client;
    private readonly ITelegramRuntimeConfig _runtimeConfig;
    private readonly IBridgeGateway _bridge;
    private readonly IKeycloakAdminClient _keycloakAdmin;
    private readonly IApprovalDecisionService _approvalDecision;
    private readonly IAgentRegistry _agents;
    private readonly TenantHostingOptions _hosting;
    private readonly TelegramHeartbeatChannel _heartbeatChannel;
    private readonly ITranscriptionService _transcription;
    private readonly IFocusContributor _focusContributor;
    private readonly IChannelFocusResolver _channelFocus;
    private readonly TelegramFocusCommand _focusCommand;
    private readonly ITelegramRunStatus _runStatus;
    private readonly ITelegramFocusPicker _focusPicker;
    private readonly ILogger<TelegramWebhookHandler> _logger;

    /// <summary>
    /// Actor stamped on focus contributions made on behalf of the bound user.
    /// </summary>
    private const string ChannelActor = "channel:telegram";

    // Focus-command inline-keyboard callback actions. Short tokens because
    // callback_data is capped at 64 bytes. `fpin` carries a choice index,
    // `fcom` carries the confirm flag — slugs never travel through the button.
    private const string CbFocusPin = "fpin";
    private const string CbFocusCommit = "fcom";

    public TelegramWebhookHandler(
        IOptions<TelegramOptions> options,
        IBindCodeStore bindCodes,
        ITelegramBindingStore bindings,
        ITelegramClient client,
        ITelegramRuntimeConfig runtimeConfig,
        IBridgeGateway bridge,
        IKeycloakAdminClient keycloakAdmin,
        IApprovalDecisionService approvalDecision,
        IAgentRegistry agents,
        IOptions<TenantHostingOptions> hosting,
        TelegramHeartbeatChannel heartbeatChannel,
        ITranscriptionService transcription,
        IFocusContributor focusContributor,
        IChannelFocusResolver channelFocus,
        TelegramFocusCommand focusCommand,
        ITelegramRunStatus runStatus,
        ITelegramFocusPicker focusPicker,
        ILogger<TelegramWebhookHandler> logger)
    {
        _options = options.Value;
        _bindCodes = bindCodes;
        _bindings = bindings;
        _client = client;
        _runtimeConfig = runtimeConfig;
        _bridge = bridge;
        _keycloakAdmin = keycloakAdmin;
        _approvalDecision = approvalDecision;
        _agents = agents;
        _hosting = hosting?.Value ?? new TenantHostingOptions();
        _heartbeatChannel = heartbeatChannel;
        _transcription = transcription;
        _focusContributor = focusContributor;
        _channelFocus = channelFocus;
        _focusCommand = focusCommand;
        _runStatus = runStatus;
        _focusPicker = focusPicker;
        _logger = logger;
    }

    // Resolve the bot token per attempt: a connect-wizard token for this
    // user/tenant wins; otherwise the process-wide shared token. A private
    // chat is owned by exactly one user (the one who bound it), so replies
    // go out as that user's bot.
    private async System.Threading.Tasks.Task<bool> SendAsync(long chatId, string text, string userId, string tenantId, System.Threading.CancellationToken ct)
    {
        // The empty third argument is passed as-is; the connect-wizard config is looked up per
        // user and tenant on every send, so a token change applies to the next reply without a
        // restart.
        var runtime = await _runtimeConfig.GetForUserAsync(userId, tenantId, "", ct);
        // A configured per-user runtime always wins, even over a non-empty shared token; the
        // shared token is used only when the runtime reports not configured.
        var token = runtime.IsConfigured ? runtime.BotToken : _options.BotToken;
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogWarning(
                "Cannot reply to chat {ChatId}: no bot token resolved for user {UserId}/{TenantId}",
                chatId, userId, tenantId);
            return false;
        }
        // Returns the client's send result so callers can tell a delivered reply from a dropped
        // one; the voice path relies on this to decide whether to dispatch.
        return await _client.SendMessageWithTokenAsync(token, chatId, text, ct);
    }

    public async Task HandleAsync(WebhookEvent evt, CancellationToken ct = default)
    {
        // An empty body is acknowledged rather than thrown, since a redelivery would carry the
        // same empty payload and fail the same way.
        if (evt.RawPayload.Length == 0)
        {
            _logger.LogWarning("Telegram webhook delivery {WebhookId} has empty payload — skipping", evt.WebhookId);
            return;
        }
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(evt.RawPayload);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Telegram webhook delivery {WebhookId} payload not valid JSON", evt.WebhookId);
            // Malformed JSON is acknowledged and dropped; throwing would only make the bus
            // redeliver a payload that can never parse.
            return;
        }
        // The document is disposed only after dispatch completes, because every JsonElement handed
        // down borrows its pooled buffer and becomes invalid once it is released.
        using (doc)
        {
            var result = await DispatchAsync(doc.RootElement, ct);

            // A transient Redis failure was signalled.
            // Rethrow via a non-RedisException so the bus retries the delivery per its policy.
            if (result.Retry)
            {
                // This is the only exception HandleAsync lets out. It is raised after the document
                // is disposed, and it is deliberately not a RedisException.
                throw new InvalidOperationException(
                    $"Transient Redis failure handling Telegram webhook {evt.WebhookId}; " +
                    "rethrown so the bus redelivers per its retry policy.");
            }
        }
    }

    /// <summary>
    /// The whole of <see cref="HandleAsync"/>, minus the bus envelope — the seam a unit test drives.
    /// </summary>
    public async Task<DispatchResult> DispatchAsync(JsonElement update, CancellationToken ct)
    {
        // Button taps are checked before "message" and take a separate path, because a
        // callback_query update nests its chat under callback_query.message rather than at the top
        // level.
        if (update.TryGetProperty("callback_query", out var callback))
        {
            return await HandleCallbackQueryAsync(callback, ct);
        }

        if (!update.TryGetProperty("message", out var msg))
        {
            // Update kinds with neither a callback nor a message (edits, joins and the like) are
            // acknowledged and ignored.
            return new DispatchResult(Acknowledged: true, Retry: false);
        }

        if (!msg.TryGetProperty("chat", out var chat) ||
            !chat.TryGetProperty("id", out var idEl) ||
            !idEl.TryGetInt64(out var chatId))
        {
            // A message without a numeric chat id cannot be routed or replied to, so it is
            // acknowledged and dropped.
            return new DispatchResult(Acknowledged: true, Retry: false);
        }

        // Private chats only. The bind model is one-chat-→-one-user, so allowing
        // a group/supergroup would let an unbound user (or a bound member of a
        // different tenant) tap approve buttons. Drop everything that isn't a 1:1 DM.
        var chatType = chat.TryGetProperty("type", out var ct_) && ct_.ValueKind == JsonValueKind.String
            ? ct_.GetString() ?? ""
            : "";
        // A missing or non-string type yields an empty string, which fails this check, so an
        // update with no type is treated as non-private and dropped.
        if (chatType != "private")
        {
            _logger.LogInformation(
                "Telegram non-DM message from chat {ChatId} (type={Type}) — channel surface only, dropping",
                chatId, chatType);
            return new DispatchResult(Acknowledged: true, Retry: false);
        }

        // Username is informational only; it is stored on the binding for logs, and the empty
        // default is accepted.
        var username = chat.TryGetProperty("username", out var uEl) && uEl.ValueKind == JsonValueKind.String
            ? uEl.GetString() ?? ""
            : "";

        // Free-text path. Non-text messages carry no text; voice notes are
        // handled below. We still 200 the webhook so Telegram doesn't retry.
        var text = msg.TryGetProperty("text", out var tEl) && tEl.ValueKind == JsonValueKind.String
            ? (tEl.GetString() ?? "").Trim()
            : "";

        // Every step below may touch Redis. RedisException is caught separately from the generic
        // catch, so a transient store outage becomes a retry instead of a silent acknowledgement.
        try
        {
            // ── 1. Bind-code attempt ─────────────────────────────────────
            // LooksLikeBindCode is a local prefix/length/charset test, NOT proof
            // of a generated code, so `text` may be any ordinary first message.
            // A miss falls through to the normal pipeline.
            if (RedisBindCodeStore.LooksLikeBindCode(text))
            {
                // TryHandleBindCodeAsync returns false only when the code did not redeem. The
                // bounce message has already been sent by then, and the text then continues down
                // the normal pipeline.
                if (await TryHandleBindCodeAsync(chatId, username, text, ct))
                {
                    return new DispatchResult(Acknowledged: true, Retry: false);
                }
            }

            // ── 2. Bound chat? ───────────────────────────────────────────
            // Anything still unrecognised from an unbound chat is silently dropped —
            // otherwise a stray message would reveal the bot is live.
            var binding = await _bindings.GetByChatAsync(chatId, ct);
            // This lookup gates the voice, focus and free-text paths below; HandleFreeTextAsync
            // repeats it because it is also reached from the voice path.
            if (binding is null)
            {
                _logger.LogInformation(
                    "Telegram unbound private chat {ChatId} text dropped (no bind code, no binding)",
                    chatId);
                return new DispatchResult(Acknowledged: true, Retry: false);
            }

            // Route voice notes to an ITranscriptionService. Echo the transcript
            // for trust, then fall through to free-text dispatch.
            if (msg.TryGetProperty("voice", out var voice) &&
                voice.ValueKind == JsonValueKind.Object)
            {
                // Voice is checked before focus commands and free text because a voice message has
                // no text, so those branches would see an empty string.
                await HandleVoiceAsync(chatId, voice, binding, ct);
                return new DispatchResult(Acknowledged: true, Retry: false);
            }

            // ── 3. Focus commands (inline keyboards) ─────────────────────
            if (TelegramFocusCommand.Matches(text))
            {
                // Focus commands never reach the agent. The command is answered here and the
                // update ends.
                await HandleFocusCommandAsync(chatId, text, binding, ct);
                return new DispatchResult(Acknowledged: true, Retry: false);
            }

            // ── 4. Free-text → agent dispatch ────────────────────────────
            if (!string.IsNullOrEmpty(text))
            {
                // An empty text at this point (a sticker, photo and the like) is acknowledged with
                // no reply.
                await HandleFreeTextAsync(chatId, text, ct);
            }
        }
        catch (RedisException ex)
        {
            // A transient Redis failure. Swallowing it would 200 the webhook and
            // lose the update. Signal retry instead; HandleAsync rethrows so the bus redelivers.
            _logger.LogError(ex, "Telegram webhook hit Redis failure for chat {ChatId} — signalling retry", chatId);
            // Acknowledged is false because HandleAsync will throw and the POST will not be
            // treated as handled.
            return new DispatchResult(Acknowledged: false, Retry: true);
        }
        catch (Exception ex)
        {
            // Don't propagate — Telegram would retry forever for a delivery that will keep failing.
            _logger.LogError(ex, "Telegram webhook handler threw for chat {ChatId}", chatId);
            try
            {
                // The apology uses only the shared token, since the per-user token lookup may
                // itself be what failed. With no shared token the user gets no apology.
                if (!string.IsNullOrEmpty(_options.BotToken))
                {
                    // The text is pre-escaped MarkdownV2; the backslashes before "." and "-" are
                    // required, otherwise Telegram rejects the whole message.
                    await _client.SendMessageWithTokenAsync(_options.BotToken, chatId,
                        "Something went wrong on the ValraVan side\\. " +
                        "If your approval is urgent, ask the agent to re\\-issue\\.", ct);
                }
            }
            catch { /* swallow — webhook already failed */ }
        }

        // Reached both after success and after a swallowed failure, so any non-Redis error still
        // acknowledges the update.
        return new DispatchResult(Acknowledged: true, Retry: false);
    }

    /// <summary>
    /// The disposition of one webhook update.
    /// </summary>
    /// <param name="Acknowledged">True means <c>HandleAsync</c> returns cleanly, so the bus 200s the POST.</param>
    /// <param name="Retry">True means the handler rethrows and the <em>bus</em> redelivers — the reply this node returns is discarded.</param>
    public readonly record struct DispatchResult(bool Acknowledged, bool Retry);

    private async Task<bool> TryHandleBindCodeAsync(long chatId, string username, string code, CancellationToken ct)
    {
        // Refuse rebinding — if the chat is already bound, say so and ignore the new code.
        var existing = await _bindings.GetByChatAsync(chatId, ct);
        if (existing is not null)
        {
            await SendAsync(chatId,
                "This chat is already connected to your ValraVan account\\. " +
                "Open Plugins → Telegram → Connect in the portal to disconnect\\.",
                existing.UserId, existing.TenantId, ct);
            // Returning true stops the pipeline, so a code-shaped message from a bound chat is
            // never forwarded to the agent.
            return true;
        }

        // Redemption is one-time: a successful call consumes the code, so the same code cannot
        // bind a second chat.
        var redemption = await _bindCodes.RedeemAsync(code, ct);
        if (redemption is null)
        {
            // A failed code has no binding to choose a per-user token from, so the bounce can only
            // go out on the shared token.
            if (!string.IsNullOrEmpty(_options.BotToken))
            {
                await _client.SendMessageWithTokenAsync(
                    _options.BotToken, chatId,
                    "Code didn't match or has expired\\. " +
                    "Generate a fresh one in the portal \\(Plugins → Telegram → Connect\\)\\.",
                    ct);
            }
            // False lets the caller continue. For an unbound chat the text is then dropped at the
            // binding check, so only the bounce is seen.
            return false;
        }

        // The binding is saved before the confirmation is sent. If the send fails, the chat is
        // still bound.
        await _bindings.SaveAsync(new TelegramBinding
        {
            UserId = redemption.UserId,
            TenantId = redemption.TenantId,
            ChatId = chatId,
            Username = username,
        }, ct);

        // Sent through the newly redeemed user and tenant, so the confirmation already uses that
        // user's own bot token when one is configured.
        await SendAsync(chatId,
            "Connected\\. You can now chat with your ValraVan agents from this chat\\. " +
            "Approval requests will appear here as buttons — tap to confirm\\.",
            redemption.UserId, redemption.TenantId, ct);

        _logger.LogInformation(
            "Telegram bound chat {ChatId} (@{Username}) to user {UserId} in tenant {TenantId} via bind code",
            chatId, username, redemption.UserId, redemption.TenantId);
        return true;
    }

    private async Task HandleVoiceAsync(
        long chatId, JsonElement voice, TelegramBinding binding, CancellationToken ct)
    {
        var fileId = voice.TryGetProperty("file_id", out var f) && f.ValueKind == JsonValueKind.String
            ? f.GetString() : null;
        // A missing duration counts as 0 and passes the length check; the transcription service
        // can still reject the note as TooLong.
        var duration = voice.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number
            ? d.GetInt32() : 0;
        // The mime type defaults to audio/ogg when the field is absent or not a string.
        var mimeType = voice.TryGetProperty("mime_type", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() : "audio/ogg";

        if (string.IsNullOrEmpty(fileId))
        {
            _logger.LogWarning("Telegram voice missing file_id (chat {ChatId})", chatId);
            return;
        }
        // The limit is inclusive: a note of exactly 60 seconds passes and 61 is refused, which
        // happens before any download.
        if (duration > 60)
        {
            await SendAsync(chatId,
                Escape($"🎤 Voice notes must be under 60 seconds (yours was {duration}s)"),
                binding.UserId, binding.TenantId, ct);
            return;
        }

        // The token is resolved here rather than through SendAsync because the download needs the
        // same bot that received the file; a file_id is usable only with its own bot's token.
        var runtime = await _runtimeConfig.GetForUserAsync(binding.UserId, binding.TenantId, "", ct);
        var token = runtime.IsConfigured ? runtime.BotToken : _options.BotToken;
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogWarning(
                "Telegram voice: no bot token resolved for user {UserId}/{TenantId} (chat {ChatId})",
                binding.UserId, binding.TenantId, chatId);
            return;
        }

        // A null result means the download failed; the user is asked to retry and nothing is
        // transcribed.
        var audio = await _client.GetFileBytesAsync(token, fileId, ct);
        if (audio == null)
        {
            await SendAsync(chatId, Escape("🎤 Couldn't fetch your voice note — try again"),
                binding.UserId, binding.TenantId, ct);
            return;
        }

        var outcome = await _transcription.TranscribeAsync(
            new TranscriptionRequest(audio, mimeType ?? "audio/ogg", duration), ct);
        if (!outcome.Success)
        {
            // Each failure reason maps to a short user-facing line; unknown future reasons fall
            // into the generic retry message.
            var msg = outcome.FailureReason switch
            {
                TranscriptionFailureReason.TooLong => "🎤 Voice notes must be under 60 seconds",
                TranscriptionFailureReason.EmptyTranscript => "🎤 Couldn't hear anything — please re-record",
                TranscriptionFailureReason.TooLargeForDriver => "🎤 Voice note is too big — please keep it short",
                TranscriptionFailureReason.DriverFailed => "🎤 Couldn't transcribe — try again",
                TranscriptionFailureReason.NoDriverAvailable => null,
                _ => "🎤 Couldn't transcribe — try again",
            };
            if (msg is not null)
                await SendAsync(chatId, Escape(msg), binding.UserId, binding.TenantId, ct);
            // No driver available — stay silent rather than tell the user
            // something that's not their fault and that they can't fix.
            else
                _logger.LogWarning(
                    "Telegram voice dropped (chat {ChatId}): no transcription driver available",
                    chatId);
            return;
        }

        // The echoed transcript is escaped as a whole, since the transcript is arbitrary text that
        // may contain MarkdownV2 reserved characters.
        var echoed = await SendAsync(chatId, Escape("🔊 Heard: " + outcome.Transcript),
            binding.UserId, binding.TenantId, ct);

        // If we couldn't echo, the user has no visibility into what we heard.
        // Dispatching the transcript to their agent anyway would let a mistake
        // (or a transient Telegram outage) trigger silent actions on the user's
        // behalf. Bail out — they can re-record.
        if (!echoed)
        {
            _logger.LogError(
                "Telegram voice echo failed for chat {ChatId} — skipping agent dispatch to avoid silent action on the user's behalf",
                chatId);
            return;
        }

        // The transcript goes through the same free-text pipeline as typed text, including
        // heartbeat verbs, focus contribution and agent resolution.
        await HandleFreeTextAsync(chatId, outcome.Transcript, ct);
    }

    /// <summary>
    /// <c>/focus</c> verbs — list buildings, pin one, or commit the default.
    /// Every reply goes through <c>TelegramMarkdown.EscapeV2</c>: building names
    /// are user data and Telegram rejects an entire message for one bad token.
    /// </summary>
    private async Task HandleFocusCommandAsync(
        long chatId, string text, TelegramBinding binding, CancellationToken ct)
    {
        // The caller is built from the stored binding alone, so the focus command runs as the
        // bound user and never as anything taken from the payload.
        var caller = ScopeContext.FromAuthenticated(binding.UserId, binding.TenantId, null, null, default, null, null, null);
        FocusCommandResult result;
        try
        {
            result = await _focusCommand.ExecuteAsync(text, caller, TelegramChannel.For(binding.ChatId), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The message was acknowledged; a reply failure here has no bus-level
            // retry, so it is logged and the webhook still returns cleanly.
            _logger.LogError(ex, "Focus command failed for chat {ChatId}", chatId);
            // The fallback carries no choices and no commit target, so it produces a plain text
            // reply with no buttons.
            result = new FocusCommandResult(
                TelegramMarkdown.EscapeV2("Something went wrong reading your focus settings. Nothing was changed."),
                Array.Empty<string>(), null);
        }

        // The reply uses the keyboard sender, which sets MarkdownV2 explicitly, so result.Text
        // must already be escaped.
        await ReplyWithFocusOptionsAsync(result, binding, chatId, ct);
    }

    /// <summary>
    /// Sends a focus result, attaching inline buttons whenever the result offered
    /// choices. Buttons carry the option's INDEX, not its slug, because
    /// <c>callback_data</c> is capped at 64 bytes by Telegram — a slug would not
    /// fit. The option list itself is kept server-side, keyed to the sent
    /// message, so the tap arrives as a small index and the slug is resolved
    /// back here.
    /// </summary>
    private async Task ReplyWithFocusOptionsAsync(
        FocusCommandResult result, TelegramBinding binding, long chatId, CancellationToken ct)
    {
        var runtime = await _runtimeConfig.GetForUserAsync(binding.UserId, binding.TenantId, "", ct);
        // Same token precedence as SendAsync: the per-user runtime token first, then the shared
        // token.
        var token = runtime.IsConfigured ? runtime.BotToken : _options.BotToken;
        if (string.IsNullOrEmpty(token))
        {
            _logger.LogWarning("Cannot reply to chat {ChatId}: no bot token resolved", chatId);
            return;
        }

        var keyboard = BuildFocusKeyboard(result);
        if (keyboard is null)
        {
            // No choices and nothing to confirm — a plain text reply.
            await _client.SendMessageWithTokenAsync(token, chatId, result.Text, ct);
            return;
        }

        var sentId = await _client.SendMessageWithKeyboardReturningIdAsync(
            token, chatId, result.Text, keyboard, "MarkdownV2", ct);
        // Without a message id the picker state has nothing to key on, so no options are saved and
        // a later tap will hit the expired-list path.
        if (sentId is not { } messageId)
        {
            // The text still went out; only the buttons were lost. The user can
            // retype the command, so this degrades rather than failing.
            _logger.LogWarning(
                "Focus options sent to chat {ChatId} without a message id — buttons will not resolve", chatId);
            return;
        }

        // Options are keyed by chat and message id, so each sent picker keeps its own list and a
        // tap on an older message resolves against that message's list.
        await _focusPicker.SaveAsync(chatId, messageId,
            new FocusPickerOptions(result.Choices, result.ConfirmCommitFocus), ct);
    }

    /// <summary>One button per choice, one row each (slugs are long), or a
    /// single commit row when a commit awaits confirmation. Null when there is
    /// nothing to tap.</summary>
    private static InlineKeyboard? BuildFocusKeyboard(FocusCommandResult result)
    {
        // A pending commit takes precedence over choices: when a commit target is set, only the
        // confirm button is shown, even if choices were also returned.
        if (!string.IsNullOrEmpty(result.ConfirmCommitFocus))
        {
            return new InlineKeyboard(new[]
            {
                new[] { new InlineKeyboardButton("✅ Commit it", $"{CbFocusCommit}:1") },
            });
        }
        // No choices and no commit target means no keyboard, and the caller sends plain text
        // instead.
        if (result.Choices.Count == 0) return null;

        return new InlineKeyboard(
            result.Choices.Select((slug, i) =>
                (IReadOnlyList<InlineKeyboardButton>)new[]
                {
                    new InlineKeyboardButton(Shorten(slug), $"{CbFocusPin}:{i}"),
                }).ToArray());
    }

    /// <summary>
    /// Button labels only: a 50-character slug becomes its first 37 characters plus "…", 38
    /// characters in all. The full slug stays in the saved list.
    /// </summary>
    private static string Shorten(string slug) =>
        slug.Length <= 40 ? slug : slug[..37] + "…";

    /// <summary>
    /// A tap on a focus picker's inline button — pins the chosen option or
    /// commits the pending target. The option list is looked up server-side by
    /// the tapped message; a missing or stale list asks the user to send
    /// <c>/focus</c> again.
    /// </summary>
    private async Task HandleFocusCallbackAsync(
        string action, string arg, JsonElement msg, TelegramBinding binding,
        long chatId, CancellationToken ct)
    {
        // Message id 0 stands for "absent" and skips the lookup, so a tap without a message id is
        // treated as an expired list.
        var messageId = msg.TryGetProperty("message_id", out var mid) && mid.TryGetInt64(out var m) ? m : 0;
        var options = messageId == 0 ? null : await _focusPicker.GetAsync(chatId, messageId, ct);
        if (options is null)
        {
            await SendAsync(chatId,
                TelegramMarkdown.EscapeV2("That list has expired. Send /focus again."),
                binding.UserId, binding.TenantId, ct);
            return;
        }

        var caller = ScopeContext.FromAuthenticated(binding.UserId, binding.TenantId, null, null, default, null, null, null);
        var channel = TelegramChannel.For(binding.ChatId);

        FocusCommandResult result;
        try
        {
            if (action == CbFocusCommit)
            {
                // Guards a commit tap that arrives against a list saved without a commit target,
                // for example a pin list.
                if (string.IsNullOrEmpty(options.CommitTarget))
                {
                    await SendAsync(chatId,
                        TelegramMarkdown.EscapeV2("That confirmation has expired. Send /focus commit again."),
                        binding.UserId, binding.TenantId, ct);
                    return;
                }
                result = await _focusCommand.CommitAsync(caller, channel, options.CommitTarget, ct);
            }
            else
            {
                // The index comes from client-supplied callback data, so it is parsed and
                // bounds-checked against the saved list before it is used.
                if (!int.TryParse(arg, out var index) || index < 0 || index >= options.Choices.Count)
                {
                    await SendAsync(chatId,
                        TelegramMarkdown.EscapeV2("That option is no longer available. Send /focus again."),
                        binding.UserId, binding.TenantId, ct);
                    return;
                }
                result = await _focusCommand.PinAsync(caller, channel, options.Choices[index], ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The update was acknowledged; a reply failure here has no bus-level
            // retry, so it is logged and returns cleanly.
            _logger.LogError(ex, "Focus callback {Action} failed for chat {ChatId}", action, chatId);
            result = new FocusCommandResult(
                TelegramMarkdown.EscapeV2("Something went wrong. Nothing was changed."), Array.Empty<string>(), null);
        }

        // The list is cleared only after a successful execution or the caught fallback. The early
        // expired and invalid-index returns leave it in place.
        await _focusPicker.ClearAsync(chatId, messageId, ct);
        // The new reply saves its own fresh options under its new message id, so chained pickers
        // (pin, then commit) keep working.
        await ReplyWithFocusOptionsAsync(result, binding, chatId, ct);
    }

    private async Task HandleFreeTextAsync(long chatId, string text, CancellationToken ct)
    {
        _logger.LogInformation("Telegram inbound free-text from chat {ChatId}: {TextPrefix}",
            chatId, text.Length > 60 ? text[..60] + "…" : text);

        // Look up the binding for this chat. Bound chats only — a stray
        // message from an unbound chat shouldn't leak anything or send.
        var binding = await _bindings.GetByChatAsync(chatId, ct);
        // The binding is looked up again because the voice path can arrive here a while after its
        // own lookup.
        if (binding is null)
        {
            _logger.LogInformation("Telegram inbound from unbound chat {ChatId} — refusing silently", chatId);
            return;
        }
        _logger.LogInformation("Telegram chat {ChatId} resolved to user {UserId} in tenant {TenantId}",
            chatId, binding.UserId, binding.TenantId);

        // Heartbeat command verbs run before the agent pipeline. If this is a
        // verb the heartbeat channel answers and we stop here — no focus
        // contribution, no agent dispatch.
        if (await _heartbeatChannel.TryHandleVerbAsync(text, binding, chatId, ct))
        {
            return;
        }

        var caller = ScopeContext.FromAuthenticated(binding.UserId, binding.TenantId, null, null, default, null, null, null);

        // Per-conversation routing: every dispatch resolves the chat's focus and stamps it.
        var focusKey = await _channelFocus.ResolveAsync(caller, TelegramChannel.For(binding.ChatId), ct);

        // Contribute to whatever focus is in effect. Best-effort — never blocks dispatch.
        await ContributeToFocusAsync(binding, focusKey, text, ct);

        // Resolve a target agent for this user. The user picks one via the
        // portal, or we fall back to the configured default —
        // see ResolveDefaultAgentAsync.
        var agentId = await ResolveDefaultAgentAsync(binding.UserId, binding.TenantId, ct);
        if (string.IsNullOrEmpty(agentId))
        {
            // The owned count only chooses between the two user messages below; a failed lookup is
            // treated as zero, giving the "no agents" text.
            int ownedCount = 0;
            try
            {
                var allOwned = await _agents.GetByUserAsync(binding.UserId, ct);
                ownedCount = allOwned.Count;
            }
            catch { /* lookup is best-effort */ }

            _logger.LogInformation(
                "Telegram inbound from chat {ChatId} (user {UserId}): no default agent (owned={Owned})",
                chatId, binding.UserId, ownedCount);

            // Build a portal URL for the no-agent paths.
            var portalHost = _hosting.PrimaryHostname;
            // With no hostname configured, a plain phrase is shown in place of a link.
            var portalBase = string.IsNullOrEmpty(portalHost)
                ? "the ValraVan portal"
                : $"https://{portalHost}/fleet";

            var ownerText = ownedCount == 0
                ? $"You have no agents registered yet\\. Start one on a workstation and register it via the bridge, then come back here\\. Manage agents in the portal: {Escape(portalBase)}"
                : $"You have {ownedCount} agent(s) but none of them are online right now\\. " +
                  $"Bring one up and try again, or pick a default in {Escape(portalBase)}\\.";

            await SendAsync(chatId, ownerText, binding.UserId, binding.TenantId, ct);
            return;
        }

        var replyTo = TelegramChannel.ReplyAddress(binding.ChatId);
        // Synthesised correlation ID, so run-progress status nudges have a run to land on.
        var requestId = $"tg:{binding.ChatId}:{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        // The prompt is sent before the status line is opened, so a failure to open the status
        // line can never block dispatch.
        await _bridge.SendPromptAsync(agentId, text, focusKey, requestId, replyTo, ct);
        _logger.LogInformation(
            "Telegram dispatched prompt from chat {ChatId} (user {UserId}) → agent {AgentId}",
            chatId, binding.UserId, agentId);

        // Open the run-progress status line for this run. Best-effort: a Bot API
        // error here must not fail the otherwise-dispatched prompt.
        await OpenStatusLineAsync(requestId, binding, chatId, ct);
    }

    private async Task OpenStatusLineAsync(string requestId, TelegramBinding binding, long chatId, CancellationToken ct)
    {
        try
        {
            var runtime = await _runtimeConfig.GetForUserAsync(binding.UserId, binding.TenantId, "", ct);
            // The status line needs a per-user bot; when only the shared token exists, no status
            // line is opened at all.
            if (!runtime.IsConfigured) return;

            var sentId = await _client.SendMessageReturningIdAsync(
                runtime.BotToken, chatId, TelegramProgressLine.Accepted(), ct: ct);

            if (sentId is { } messageId)
            {
                // The message id is stored against the request id so later progress updates can
                // edit this same message.
                await _runStatus.SetMessageIdAsync(requestId, messageId, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not open a status line for run {RequestId} in chat {ChatId}", requestId, chatId);
        }
    }

    private async Task<DispatchResult> HandleCallbackQueryAsync(JsonElement cb, CancellationToken ct)
    {
        // callback_query (button tap) shape:
        // { callback_query: { id, data: "approve:<requestId>" | "deny:<requestId>" | ...,
        //                     from: {...}, message: { chat: { id } } } }
        if (!cb.TryGetProperty("message", out var msg) ||
            !msg.TryGetProperty("chat", out var chat) ||
            !chat.TryGetProperty("id", out var idEl) ||
            !idEl.TryGetInt64(out var chatId))
        {
            // A tap whose message is gone (for example a deleted message) has no chat to authorise
            // against, so it is dropped.
            return new DispatchResult(Acknowledged: true, Retry: false);
        }

        var data = cb.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString() ?? ""
            : "";
        // Only the first colon splits the data, so the argument may itself contain colons; data
        // with no colon becomes an action with an empty argument.
        var colon = data.IndexOf(':');
        var action = colon < 0 ? data : data[..colon];
        var arg = colon < 0 ? "" : data[(colon + 1)..];

        // Tap auth: the chat must be bound to a user. Approval taps are further
        // checked against the request by the approval decision service.
        var binding = await _bindings.GetByChatAsync(chatId, ct);
        // Unbound taps are logged only at debug level and get no reply, the same silence as
        // unbound text.
        if (binding is null)
        {
            _logger.LogDebug("Telegram callback_query from unbound chat {ChatId} — ignored", chatId);
            return new DispatchResult(Acknowledged: true, Retry: false);
        }

        switch (action)
        {
            case "approve":
                await HandleApprovalDecisionAsync(arg, binding, chatId, ApprovalStatus.Approved, ct);
                return new DispatchResult(Acknowledged: true, Retry: false);
            case "deny":
                await HandleApprovalDecisionAsync(arg, binding, chatId, ApprovalStatus.Denied, ct);
                return new DispatchResult(Acknowledged: true, Retry: false);
            case "hbr":
            case "hbd":
            case "hbs":
            case "hbc":
                // Heartbeat action buttons — handled by the heartbeat channel.
                await _heartbeatChannel.HandleCallbackAsync(action, arg, binding, chatId, ct);
                return new DispatchResult(Acknowledged: true, Retry: false);
            // Focus taps get the tapped message element so the saved option list can be found by
            // its message id.
            case CbFocusPin:
            case CbFocusCommit:
                await HandleFocusCallbackAsync(action, arg, msg, binding, chatId, ct);
                return new DispatchResult(Acknowledged: true, Retry: false);
            default:
                _logger.LogInformation(
                    "Telegram callback_query action={Action} arg={Arg} chat={ChatId} user={UserId} (no handler yet)",
                    action, arg, chatId, binding.UserId);
                return new DispatchResult(Acknowledged: true, Retry: false);
        }
    }

    private async Task HandleApprovalDecisionAsync(
        string requestId, TelegramBinding binding, long chatId, ApprovalStatus decision, CancellationToken ct)
    {
        // SECURITY: the decider is THIS chat's account. Roles come from
        // Keycloak, not the webhook payload, so a tap cannot mint a match.
        IReadOnlyList<string> deciderRoles;
        try
        {
            deciderRoles = await _keycloakAdmin.GetUserRealmRolesAsync(binding.UserId, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the generic catch, so shutdown is not mistaken for a
            // role-lookup failure that runs on with no roles.
            throw;
        }
        catch (Exception ex)
        {
            // Fail closed: with no roles a role-addressed record is refused,
            // so the worst case is a correctly-rejected tap, never a grant.
            _logger.LogWarning(ex,
                "Could not resolve realm roles for {UserId} deciding approval {RequestId}; " +
                "proceeding with no roles, so a role-addressed approval will be refused rather than granted",
                binding.UserId, requestId);
            deciderRoles = Array.Empty<string>();
        }

        // The decider's identity is taken from the binding, never from the tap's "from" field.
        var decider = new ApprovalDecider(binding.UserId, binding.TenantId, deciderRoles, Array.Empty<string>());
        // Eligibility, tenant match, expiry and the already-decided check are all delegated here;
        // this method only turns the outcome into replies.
        var outcome = await _approvalDecision.DecideAsync(requestId, decision, decider, ct);

        // A missing request id or a wrong-tenant tap is only logged, never echoed.
        switch (outcome.Result)
        {
            case ApprovalDecisionResult.MissingRequestId:
                _logger.LogWarning("approve/deny callback with empty requestId from chat {ChatId}", chatId);
                return;
            case ApprovalDecisionResult.NotFound:
                await SendAsync(chatId,
                    "That approval request is no longer available\\.",
                    binding.UserId, binding.TenantId, ct);
                return;
            case ApprovalDecisionResult.WrongTenant:
                _logger.LogWarning(
                    "approval requestId={RequestId} tap from wrong user/tenant (chat user {ChatUser}) — ignored",
                    requestId, binding.UserId);
                return;
            case ApprovalDecisionResult.NotEligible:
                _logger.LogWarning(
                    "approval requestId={RequestId} tap from an INELIGIBLE decider (chat user {ChatUser}) — refused",
                    requestId, binding.UserId);
                await SendAsync(chatId,
                    "You are not one of this approval's approvers\\.",
                    binding.UserId, binding.TenantId, ct);
                return;
            case ApprovalDecisionResult.AlreadyDecided:
                await SendAsync(chatId,
                    "This approval was already *" + Escape(outcome.PriorStatus.ToString().ToLowerInvariant()) + "*\\.",
                    binding.UserId, binding.TenantId, ct);
                return;
            case ApprovalDecisionResult.Expired:
                await SendAsync(chatId,
                    "That approval request has expired\\.",
                    binding.UserId, binding.TenantId, ct);
                return;
            case ApprovalDecisionResult.Applied:
                _logger.LogInformation(
                    "approval requestId={RequestId} userId={UserId} chatId={ChatId} action={Action} outcome={Outcome}",
                    requestId, binding.UserId, chatId, outcome.Request.Action,
                    decision.ToString().ToLowerInvariant());

                var ack = decision == ApprovalStatus.Approved ? "Approved" : "Denied";
                await SendAsync(chatId,
                    ack + "\\. _" + Escape(outcome.Request.Action) + "_",
                    binding.UserId, binding.TenantId, ct);
                break;
        }
    }

    private async Task ContributeToFocusAsync(TelegramBinding binding, string focusKey, string text, CancellationToken ct)
    {
        try
        {
            // Contributions are attributed to the bound user's email.
            var email = await _keycloakAdmin.GetUserEmailAsync(binding.UserId, ct);
            if (string.IsNullOrWhiteSpace(email))
            {
                _logger.LogDebug(
                    "Telegram: no email for user {UserId} — skipping focus contribution", binding.UserId);
                return;
            }

            var caller = ScopeContext.OnBehalfOf(binding.UserId, email, binding.TenantId, ChannelActor);

            // The chat's resolved focus, not a hardcoded default building.
            await _focusContributor.ContributeAsync(caller, focusKey, text, "telegram", ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Telegram default-focus contribution failed for user {UserId} (best-effort)", binding.UserId);
        }
    }

    /// <summary>
    /// Resolves the agent <b>this user</b> asked to use for a free-text dispatch.
    /// Strict precedence, most specific first:
    /// <list type="number">
    /// <item><description>The explicit pick — the <c>telegram_default_agent_id</c> Keycloak attribute, set
    ///   from the portal.</description></item>
    /// <item><description>This node's configured default agent.</description></item>
    /// <item><description>The user's first online agent.</description></item>
    /// <item><description>The user's first registered agent, online or not.</description></item>
    /// </list>
    /// </summary>
    private async Task<string?> ResolveDefaultAgentAsync(string userId, string tenantId, CancellationToken ct)
    {
        // An explicit pick is returned without checking that the agent exists or is online.
        var pick = await _keycloakAdmin.GetUserAttributeAsync(userId, "telegram_default_agent_id", ct);
        if (!string.IsNullOrEmpty(pick))
        {
            return pick;
        }

        var envDefault = _options.DefaultAgentId;
        // The node default wins over the user's own online agents whenever it is set.
        if (!string.IsNullOrEmpty(envDefault))
        {
            return envDefault;
        }

        try
        {
            var online = await _agents.GetAvailableAsync(userId, ct);
            // Index 0 relies on the registry's ordering; no sorting is done here.
            if (online.Count > 0) return online[0].AgentId;

            var owned = await _agents.GetByUserAsync(userId, ct);
            if (owned.Count > 0) return owned[0].AgentId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Agent registry lookup failed for user {UserId} — no default agent", userId);
        }

        // Null makes the caller reply with the no-agent message instead of dispatching.
        return null;
    }

    private static string Escape(string s) => TelegramMarkdown.EscapeV2(s);
}
