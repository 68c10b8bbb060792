/*
 * Test doubles and shared wiring for the Telegram plugin tests. BotApiRecorder replaces the Bot
 * API at the HTTP handler level, and Recorder records the calls made through any interface. The
 * in-memory binding store, the fixed runtime config and the scripted approval decisions replace
 * the stateful services. TestRedis holds one lazily opened connection to a local Redis, and the
 * bind code stores use it. WebhookRig builds a TelegramWebhookHandler from these parts, with one
 * HttpTelegramClient shared by the handler and its heartbeat channel, so every outgoing message
 * lands in one recorder. Tests read that traffic back through Sent and Bodies.
 */
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Identity.Abstractions;
using ValraVan.Plugin.Abstractions.Services;
using ValraVan.Plugin.Telegram;
using ValraVan.Plugin.Telegram.Webhooks;

namespace ValraVan.Tests.Plugins.Telegram;

/// <summary>Stands in for the Bot API: records each call (method, body) and answers per method.</summary>
internal sealed class BotApiRecorder : HttpMessageHandler
{
    /// <summary>
    /// Scripted replies keyed by the last path segment, that is the Bot API method name. A later
    /// Answer for the same method replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, (HttpStatusCode Status, string Body)> _answers = new();
    /// <summary>
    /// Every request in arrival order as (URL path, parsed JSON body), including file downloads.
    /// </summary>
    public List<(string Path, JsonElement Body)> Calls { get; } = [];

    public BotApiRecorder Answer(string method, string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        _answers[method] = (status, body);
        return this;
    }

    /// <summary>Bodies of the calls to one Bot API method.</summary>
    public List<JsonElement> Bodies(string method) => Calls.Where(c => c.Path.EndsWith("/" + method)).Select(c => c.Body).ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        // A request without content is recorded as an empty JSON object.
        var raw = request.Content is null ? "{}" : await request.Content.ReadAsStringAsync(ct);
        // An empty body is also turned into "{}" because JsonDocument.Parse throws on empty input.
        // Clone copies the root so the element no longer depends on the JsonDocument.
        Calls.Add((path, JsonDocument.Parse(raw.Length == 0 ? "{}" : raw).RootElement.Clone()));
        // Download paths get fixed bytes instead of a JSON reply and bypass the scripted answers.
        if (path.StartsWith("/file/"))
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) };
        // "/bot123:abc/sendMessage" gives "sendMessage". Methods with no scripted answer get a
        // successful reply with message_id 7.
        var method = path[(path.LastIndexOf('/') + 1)..];
        var (status, body) = _answers.TryGetValue(method, out var a) ? a : (HttpStatusCode.OK, """{"ok":true,"result":{"message_id":7}}""");
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// The handler is wired straight into HttpClient, so requests to the unreachable base URL are
    /// answered in process and never reach the network. The default empty token gives an
    /// unconfigured client unless a test passes one.
    /// </summary>
    public HttpTelegramClient Client(string botToken = "")
        => new(new HttpClient(this), Options.Create(new TelegramOptions { BotToken = botToken, ApiBaseUrl = "http://127.0.0.1:9/" }),
            NullLogger<HttpTelegramClient>.Instance);
}

/// <summary>Any interface; calls are recorded and answered with default values.</summary>
internal class Recorder : DispatchProxy
{
    /// <summary>
    /// Each invocation as (method name, arguments). A null argument array is stored as an empty
    /// array.
    /// </summary>
    public List<(string Method, object?[] Args)> Calls { get; } = [];

    public static (T Proxy, Recorder Calls) Of<T>() where T : class
    {
        // DispatchProxy.Create returns an instance of a generated type that derives from Recorder,
        // so the same object can be cast back to read its Calls.
        var proxy = Create<T, Recorder>();
        return (proxy, (Recorder)(object)proxy);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add((method!.Name, args ?? []));
        var type = method.ReturnType;
        // A plain Task return gets a completed task, so awaiting callers go on at once.
        if (type == typeof(Task)) return Task.CompletedTask;
        // For Task<T> it builds Task.FromResult<T> by reflection and invokes it with a null
        // argument, which reflection turns into default(T). Any other return type gets null.
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
            ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [null])
            : null;
    }
}

/// <summary>
/// Stores bindings in a list and keeps at most one binding per user and tenant pair.
/// </summary>
internal sealed class MemoryBindingStore : ITelegramBindingStore
{
    public List<TelegramBinding> Items { get; } = [];

    public Task SaveAsync(TelegramBinding binding, CancellationToken ct = default)
    {
        // Saving removes any binding with the same user and tenant first, so a save updates that
        // binding in place.
        Items.RemoveAll(b => b.UserId == binding.UserId && b.TenantId == binding.TenantId);
        Items.Add(binding);
        return Task.CompletedTask;
    }

    public Task<TelegramBinding?> GetAsync(string userId, string tenantId, CancellationToken ct = default)
        => Task.FromResult(Items.FirstOrDefault(b => b.UserId == userId && b.TenantId == tenantId));

    /// <summary>
    /// Matches by chat only. With several bindings on one chat, the first saved one wins.
    /// </summary>
    public Task<TelegramBinding?> GetByChatAsync(long chatId, CancellationToken ct = default)
        => Task.FromResult(Items.FirstOrDefault(b => b.ChatId == chatId));

    public IAsyncEnumerable<TelegramBinding> GetByTenantAsync(string tenantId, CancellationToken ct = default)
        => Items.Where(b => b.TenantId == tenantId).ToAsyncEnumerable();

    public IAsyncEnumerable<TelegramBinding> GetAllAsync(CancellationToken ct = default) => Items.ToAsyncEnumerable();

    public Task RemoveAsync(string userId, string tenantId, CancellationToken ct = default)
    {
        Items.RemoveAll(b => b.UserId == userId && b.TenantId == tenantId);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Returns the same options for every user, tenant and email.
/// </summary>
internal sealed class FixedRuntimeConfig(TelegramRuntimeOptions options) : ITelegramRuntimeConfig
{
    public Task<TelegramRuntimeOptions> GetForUserAsync(string userId, string tenantId, string email = "", CancellationToken ct = default)
        => Task.FromResult(options);
}

internal sealed class FakeDecisions : IApprovalDecisionService
{
    /// <summary>
    /// Defaults to NotFound until a test sets another outcome. Every decision call gets that one
    /// outcome and is logged in Calls.
    /// </summary>
    public ApprovalDecisionOutcome Outcome { get; set; } = new(ApprovalDecisionResult.NotFound);
    public List<(string RequestId, ApprovalStatus Decision, ApprovalDecider Decider)> Calls { get; } = [];

    public Task<ApprovalDecisionOutcome> DecideAsync(string requestId, ApprovalStatus decision, ApprovalDecider decider, CancellationToken ct = default)
    {
        Calls.Add((requestId, decision, decider));
        return Task.FromResult(Outcome);
    }
}

internal static class TestRedis
{
    private static readonly Lazy<IConnectionMultiplexer> s_conn = new(() => ConnectionMultiplexer.Connect("127.0.0.1:6379"));
    public static IConnectionMultiplexer Connection => s_conn.Value;
}

/// <summary>The webhook handler wired as the plugin wires it, with the Bot API recorded.</summary>
internal sealed class WebhookRig
{
    /// <summary>
    /// Two distinct tokens show which bot a reply went through. The tests expect UserBot on replies
    /// to a bound user and SharedBot on the bounce for a code that does not match.
    /// </summary>
    public const string UserBot = "111:user-bot";
    public const string SharedBot = "222:shared-bot";

    public BotApiRecorder Api { get; } = new();
    public MemoryBindingStore Bindings { get; } = new();
    public RedisBindCodeStore Codes { get; } = new(TestRedis.Connection);
    public FakeDecisions Decisions { get; } = new();
    public Recorder Bridge { get; }
    public TelegramWebhookHandler Handler { get; }

    public WebhookRig()
    {
        // The static options carry the shared bot token and the agent id that the prompt test
        // expects.
        var options = Options.Create(new TelegramOptions { BotToken = SharedBot, DefaultAgentId = "agent-1" });
        var runtime = new FixedRuntimeConfig(new TelegramRuntimeOptions(UserBot, "the_bot", "secret", ""));
        var client = Api.Client();
        // Keeps the bridge's Recorder so tests can read the SendPromptAsync arguments. The proxy
        // is passed to both the heartbeat channel and the handler.
        var (bridge, bridgeCalls) = Recorder.Of<IBridgeGateway>();
        Bridge = bridgeCalls;
        // One agent registry proxy is shared by the heartbeat channel and the handler.
        var agents = Recorder.Of<IAgentRegistry>().Proxy;
        var heartbeat = new TelegramHeartbeatChannel(Bindings, runtime, client, bridge, Recorder.Of<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>().Proxy,
            Recorder.Of<IUserBridgePinStore>().Proxy, agents, Recorder.Of<IConnectionMultiplexer>().Proxy,
            Recorder.Of<IChannelFocusResolver>().Proxy, NullLogger<TelegramHeartbeatChannel>.Instance);
        var focus = new TelegramFocusCommand(Recorder.Of<IChannelFocusPin>().Proxy, Recorder.Of<IFocusRegistry>().Proxy,
            Recorder.Of<IFocusCursorStore>().Proxy, Recorder.Of<Microsoft.Extensions.DependencyInjection.IServiceScopeFactory>().Proxy,
            NullLogger<TelegramFocusCommand>.Instance);
        // Gets the same binding store, bind code store, client, runtime config and bridge as the
        // heartbeat channel. Services the tests never look at are empty Recorder proxies.
        Handler = new TelegramWebhookHandler(options, Codes, Bindings, client, runtime, bridge,
            Recorder.Of<IKeycloakAdminClient>().Proxy, Decisions, agents, Options.Create(new TenantHostingOptions()),
            heartbeat, Recorder.Of<ITranscriptionService>().Proxy, Recorder.Of<IFocusContributor>().Proxy,
            Recorder.Of<IChannelFocusResolver>().Proxy, focus, Recorder.Of<ITelegramRunStatus>().Proxy,
            Recorder.Of<ITelegramFocusPicker>().Proxy, NullLogger<TelegramWebhookHandler>.Instance);
    }

    public Task<TelegramWebhookHandler.DispatchResult> SendAsync(string updateJson)
        => Handler.DispatchAsync(JsonDocument.Parse(updateJson).RootElement, CancellationToken.None);

    /// <summary>
    /// Builds a message update with a fixed update_id of 1 and the sender's username "ann". Pass
    /// "group" as the chat type to test group chats.
    /// </summary>
    public static string Message(long chatId, string text, string type = "private")
        => JsonSerializer.Serialize(new { update_id = 1, message = new { chat = new { id = chatId, type, username = "ann" }, text } });

    /// <summary>
    /// Builds a button-tap update whose callback data is given and whose message, id 5, sits in the
    /// given chat.
    /// </summary>
    public static string Tap(long chatId, string data)
        => JsonSerializer.Serialize(new { update_id = 2, callback_query = new { id = "q", data, message = new { message_id = 5, chat = new { id = chatId } } } });

    /// <summary>(token, text) of every sendMessage call.</summary>
    public List<(string Token, string Text)> Sent()
        => Api.Calls.Where(c => c.Path.EndsWith("/sendMessage"))
            .Select(c => (c.Path.Split('/')[1]["bot".Length..], c.Body.GetProperty("text").GetString()!)).ToList();
}
