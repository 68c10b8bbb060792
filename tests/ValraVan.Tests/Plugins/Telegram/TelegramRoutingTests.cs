/*
 * These tests cover the Telegram plugin at its edges: how channel operation names and chat text
 * are recognised, how reply addresses round-trip to chat ids, and what the bind, status and
 * approval handlers do for a given runtime configuration. Handlers are built directly with their
 * dependencies, and outgoing Bot API calls go through a BotApiRecorder whose request bodies can be
 * read back. The bind-request tests use the Redis-backed code store, so a code issued by the
 * handler is redeemed against the same connection to prove it was stored.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.Plugin.Telegram;
using ValraVan.Plugin.Telegram.Commands;
using ValraVan.Plugin.Telegram.Handlers;

namespace ValraVan.Tests.Plugins.Telegram;

public class TelegramRoutingTests
{
    /// <summary>
    /// Only these exact operation names resolve; a colon or an underscore separator both work where
    /// listed, while an unknown verb or a reversed name resolves to no command.
    /// </summary>
    [Theory]
    [InlineData("channel_bind_request", typeof(ChannelBindRequestCommand))]
    [InlineData("channel:status", typeof(ChannelStatusCommand))]
    [InlineData("channel_unbind", typeof(ChannelUnbindCommand))]
    [InlineData("channel:delete", null)]
    [InlineData("status_channel", null)]
    public void Channel_operations_resolve_to_their_commands(string operation, Type? expected)
    {
        // An undefined JsonElement is passed, so the command chosen here depends on the operation
        // name alone.
        var command = new ChannelCommandResolver().TryCreate(operation, default(JsonElement), ScopeContext.FromAuthenticated("u1", "t1"));
        // command?.GetType() turns a null result into a null Type, which is what the null rows
        // expect.
        Assert.Equal(expected, command?.GetType());
    }

    [Theory]
    [InlineData("/focus", true)]
    [InlineData(" /FOCUS side_work", true)]
    [InlineData("/focus@the_bot side_work", true)]
    [InlineData("/focused on it", false)]
    [InlineData("focus", false)]
    public void Focus_command_is_recognised(string text, bool expected)
        => Assert.Equal(expected, TelegramFocusCommand.Matches(text));

    /// <summary>
    /// Addresses take the form "tg:chat:&lt;id&gt;"; negative ids parse, while a non-numeric id,
    /// another prefix or null are refused.
    /// </summary>
    [Theory]
    [InlineData("tg:chat:100", 100L)]
    [InlineData("tg:chat:-1001234", -1001234L)]
    [InlineData("tg:chat:abc", null)]
    [InlineData("mail:chat:100", null)]
    [InlineData(null, null)]
    public void Reply_address_parses_back_to_the_chat(string? address, long? chatId)
    {
        var ok = TelegramChannel.TryParseReplyAddress(address, out var parsed);
        // When parsing fails the out value is ignored and compared as null.
        Assert.Equal(chatId, ok ? parsed : null);
        // For each valid row, building the address from the parsed id must give back the exact
        // input string.
        if (chatId is { } id) Assert.Equal(address, TelegramChannel.ReplyAddress(id));
    }

    [Fact]
    public async Task Bind_request_under_polling_issues_a_redeemable_code_and_polls_the_users_bot()
    {
        var codes = new RedisBindCodeStore(TestRedis.Connection);
        var targets = new TelegramPollTargets();
        // Polling transport is set in BindHandler, so a successful bind should register the user's
        // bot as a poll target instead of using a webhook.
        var handler = BindHandler(new TelegramRuntimeOptions("111:bot", "the_bot", "s", ""), codes, targets);
        var command = new ChannelBindRequestCommand { Context = ScopeContext.FromAuthenticated("u1", "t1") };

        await handler.HandleAsync(command, CancellationToken.None);

        // The bot URL is the t.me deep link whose start parameter is the same code that was
        // issued.
        Assert.Equal($"https://t.me/the_bot?start={command.Response!.BindCode}", command.Response.BotUrl);
        // Exactly one poll target is added, keyed by user, tenant and an empty third part.
        Assert.Equal(("u1", "t1", ""), Assert.Single(targets.Snapshot()));
        // Redeeming the returned code against the same Redis store yields the requesting user and
        // tenant.
        Assert.Equal(new BindCodeRedemption("u1", "t1"), await codes.RedeemAsync(command.Response.BindCode));
    }

    /// <summary>
    /// Each unusable setup maps to its own error code; even an Ok status with a token fails with
    /// CONFIG_NOT_BOUND here, because the configuration service is only a recorder proxy.
    /// </summary>
    [Theory]
    [InlineData(TelegramResolveStatus.NotConfigured, "", "CHANNEL_NOT_CONFIGURED")]
    [InlineData(TelegramResolveStatus.VaultUnavailable, "", "VAULT_UNAVAILABLE")]
    [InlineData(TelegramResolveStatus.Ok, "111:bot", "CONFIG_NOT_BOUND")]
    public async Task Bind_request_without_a_usable_bot_issues_no_code(TelegramResolveStatus status, string token, string code)
    {
        var handler = BindHandler(new TelegramRuntimeOptions(token, "", "", "", status),
            new RedisBindCodeStore(TestRedis.Connection), new TelegramPollTargets());

        // The handler throws a PluginException before any response is set, so no code reaches the
        // caller.
        var ex = await Assert.ThrowsAsync<PluginException>(() =>
            handler.HandleAsync(new ChannelBindRequestCommand { Context = ScopeContext.FromAuthenticated("u1", "t1") }, CancellationToken.None));
        Assert.Equal(code, ex.ErrorCode);
    }

    [Fact]
    public async Task Status_without_a_bot_token_reports_the_channel_not_configured()
    {
        // The binding store starts empty and the runtime reports NotConfigured with an empty
        // token.
        var handler = new ChannelStatusHandler(new MemoryBindingStore(),
            new FixedRuntimeConfig(new TelegramRuntimeOptions("", "", "", "", TelegramResolveStatus.NotConfigured)),
            NullLogger<ChannelStatusHandler>.Instance);
        var command = new ChannelStatusCommand { Context = ScopeContext.FromAuthenticated("u1", "t1") };

        await handler.HandleAsync(command, CancellationToken.None);

        Assert.False(command.Response!.IsConfigured);
    }

    [Fact]
    public async Task Approval_notifier_sends_approve_and_deny_buttons_to_the_bound_chat()
    {
        var api = new BotApiRecorder();
        var bindings = new MemoryBindingStore();
        // Only user u1 in tenant t1 is bound, to chat 100.
        await bindings.SaveAsync(new TelegramBinding { UserId = "u1", TenantId = "t1", ChatId = 100, Username = "ann" });
        var notifier = new TelegramApprovalNotifier(bindings, new FixedRuntimeConfig(new("111:bot", "b", "s", "")),
            api.Client(), NullLogger<TelegramApprovalNotifier>.Instance);
        var request = new ApprovalRequest
        {
            RequestId = "req-1", UserId = "u1", TenantId = "t1", ChallengeId = "c", Prompt = "Ship v1.2?", Action = "deploy",
            CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddMinutes(5),
        };

        Assert.True(await notifier.DeliverAsync(request));
        // A user with no binding gets false and no message, which is why only one sendMessage body
        // is recorded below.
        Assert.False(await notifier.DeliverAsync(request with { UserId = "nobody" }));

        var body = Assert.Single(api.Bodies("sendMessage"));
        Assert.Equal(100, body.GetProperty("chat_id").GetInt64());
        // The prompt reaches the text with its dot preceded by a backslash.
        Assert.Contains("Ship v1\\.2?", body.GetProperty("text").GetString());
        // The buttons are read from the first row of the inline keyboard.
        var buttons = body.GetProperty("reply_markup").GetProperty("inline_keyboard")[0];
        // The callback data carries the request id after an "approve:" or "deny:" prefix, approve
        // first.
        Assert.Equal(["approve:req-1", "deny:req-1"], buttons.EnumerateArray().Select(b => b.GetProperty("callback_data").GetString()));
    }

    /// <summary>
    /// Builds the bind handler under polling transport; the Bot API recorder made here is never
    /// inspected, so these tests check only the response, the poll targets and the code store.
    /// </summary>
    private static ChannelBindRequestHandler BindHandler(TelegramRuntimeOptions runtime, IBindCodeStore codes, TelegramPollTargets targets)
        => new(new FixedRuntimeConfig(runtime), codes, new BotApiRecorder().Client(), Recorder.Of<IPluginConfigurationService>().Proxy,
            Options.Create(new TenantHostingOptions()), Options.Create(new TelegramOptions { Transport = TelegramTransport.Polling }),
            targets, NullLogger<ChannelBindRequestHandler>.Instance);
}
