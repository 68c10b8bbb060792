/*
 * Drives TelegramWebhookHandler through WebhookRig by feeding it raw update JSON, then checks
 * bindings, Bot API traffic, bridge prompts and approval decisions. xUnit builds a new class
 * instance for each test, so every test gets a fresh rig with empty bindings and an empty
 * recorder. Only the Redis bind codes are shared, and each test issues its own code. The tests
 * cover binding by code, dropping group chats, forwarding free text from bound chats, and approval
 * taps.
 */
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Plugin.Telegram;

namespace ValraVan.Tests.Plugins.Telegram;

public class WebhookHandlerTests
{
    private readonly WebhookRig _rig = new();

    [Fact]
    public async Task Bind_code_from_private_chat_binds_it_once()
    {
        var (code, _) = await _rig.Codes.IssueAsync("u1", "t1", TimeSpan.FromMinutes(5));

        // The code arrives the way the deep link delivers it, as "/start CODE".
        var result = await _rig.SendAsync(WebhookRig.Message(100, "/start " + code));

        Assert.True(result.Acknowledged);
        var binding = Assert.Single(_rig.Bindings.Items);
        // The binding takes user and tenant from the code, and chat id and username from the chat
        // of the incoming message.
        Assert.Equal(("u1", "t1", 100L, "ann"), (binding.UserId, binding.TenantId, binding.ChatId, binding.Username));
        var (token, text) = Assert.Single(_rig.Sent());
        Assert.Equal(WebhookRig.UserBot, token);
        // The confirmation goes through the user's bot, and its text is MarkdownV2 with the dot
        // escaped.
        Assert.StartsWith("Connected\\.", text);

        // A second chat with the spent code gets the bounce on the shared bot and stays unbound.
        await _rig.SendAsync(WebhookRig.Message(200, code));
        Assert.Single(_rig.Bindings.Items);
        // Sent()[1] is the reply to the second chat, because Sent keeps call order.
        Assert.Equal(WebhookRig.SharedBot, _rig.Sent()[1].Token);
        Assert.StartsWith("Code didn't match", _rig.Sent()[1].Text);
    }

    [Fact]
    public async Task Group_chat_is_dropped_without_spending_the_code()
    {
        var (code, _) = await _rig.Codes.IssueAsync("u1", "t1", TimeSpan.FromMinutes(5));

        // A negative chat id with type "group" must be ignored before the code is redeemed or any
        // reply is sent.
        await _rig.SendAsync(WebhookRig.Message(-100, code, type: "group"));

        Assert.Empty(_rig.Bindings.Items);
        Assert.Empty(_rig.Api.Calls);
        // A successful redeem here proves the group message did not spend the code.
        Assert.NotNull(await _rig.Codes.RedeemAsync(code));
    }

    [Fact]
    public async Task Free_text_from_bound_chat_goes_to_the_agent_with_the_chat_as_reply_address()
    {
        await _rig.Bindings.SaveAsync(new TelegramBinding { UserId = "u1", TenantId = "t1", ChatId = 100, Username = "ann" });

        await _rig.SendAsync(WebhookRig.Message(100, "summarise my day"));

        // Only SendPromptAsync is checked here. The agent id comes from DefaultAgentId, argument 3
        // must start with "tg:100:", and argument 4 is the chat address "tg:chat:100".
        var (_, args) = Assert.Single(_rig.Bridge.Calls, c => c.Method == "SendPromptAsync");
        Assert.Equal("agent-1", args[0]);
        Assert.Equal("summarise my day", args[1]);
        Assert.StartsWith("tg:100:", (string)args[3]!);
        Assert.Equal("tg:chat:100", args[4]);
    }

    [Fact]
    public async Task Text_from_unbound_chat_is_dropped_silently()
    {
        // With no binding for chat 100, nothing goes to the agent and no reply is sent.
        await _rig.SendAsync(WebhookRig.Message(100, "hello"));

        Assert.Empty(_rig.Bridge.Calls);
        Assert.Empty(_rig.Api.Calls);
    }

    [Theory]
    [InlineData("approve:req-1", ApprovalStatus.Approved, "Approved\\. _deploy_")]
    [InlineData("deny:req-1", ApprovalStatus.Denied, "Denied\\. _deploy_")]
    public async Task Approval_tap_is_decided_as_the_bound_user(string data, ApprovalStatus decision, string reply)
    {
        await _rig.Bindings.SaveAsync(new TelegramBinding { UserId = "u1", TenantId = "t1", ChatId = 100, Username = "ann" });
        // The action "deploy" in the applied request shows up in italics in the reply text below.
        _rig.Decisions.Outcome = new(ApprovalDecisionResult.Applied, new ApprovalRequest
        {
            RequestId = "req-1", UserId = "u1", TenantId = "t1", ChallengeId = "c", Prompt = "p", Action = "deploy",
            CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddMinutes(5),
        });

        await _rig.SendAsync(WebhookRig.Tap(100, data));

        var call = Assert.Single(_rig.Decisions.Calls);
        // The decider's user and tenant must come from the binding of the tapping chat, not from
        // the callback data.
        Assert.Equal(("req-1", decision, "u1", "t1"), (call.RequestId, call.Decision, call.Decider.UserId, call.Decider.TenantId));
        Assert.Equal((WebhookRig.UserBot, reply), Assert.Single(_rig.Sent()));
    }

    [Fact]
    public async Task Approval_tap_from_ineligible_or_unbound_chat_grants_nothing()
    {
        await _rig.Bindings.SaveAsync(new TelegramBinding { UserId = "u1", TenantId = "t1", ChatId = 100, Username = "ann" });
        _rig.Decisions.Outcome = new(ApprovalDecisionResult.NotEligible);

        await _rig.SendAsync(WebhookRig.Tap(100, "approve:req-1"));
        // Chat 999 has no binding, so its tap must stop before the decision service, as the single
        // call below shows.
        await _rig.SendAsync(WebhookRig.Tap(999, "approve:req-1"));

        Assert.Single(_rig.Decisions.Calls);
        // The only reply goes to chat 100 and explains the NotEligible outcome. The unbound chat
        // gets no reply.
        Assert.StartsWith("You are not one of this approval's approvers", Assert.Single(_rig.Sent()).Text);
    }
}
