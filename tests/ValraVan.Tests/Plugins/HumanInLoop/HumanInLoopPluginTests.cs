/*
 * Unit tests for the human-in-loop plugin, covering human:request_approval and
 * human:check_approval. They use one in-memory fake that plays coordinator, request store, signal
 * and consent-token service at once. Each test builds the plugin with default options, sends an
 * Execute request carrying an operation string and JSON parameters, then inspects the result and
 * what the fake recorded. The fake's raise and await outcomes are settable, so tests choose
 * between delivery failures and decisions. The cases cover validity defaults and caps, refusals
 * before any raise, mapping of failed raises to error codes, clamping of the wait time, expiry of
 * lapsed requests and signing of tokens for approved ones.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.HumanInLoop;

namespace ValraVan.Tests.Plugins.HumanInLoop;

/// <summary>In-memory approval side: records raises, answers waits, keeps requests and signals.</summary>
internal sealed class Approvals : IApprovalCoordinator, IApprovalRequestStore, IApprovalSignal, IConsentTokenService
{
    /// <summary>
    /// Tests replace this to make the next raise fail; by default the raise is delivered as request
    /// "r1" on one channel.
    /// </summary>
    public ApprovalRaiseOutcome Raise { get; set; } = new(ApprovalRaiseResult.Delivered, "r1", ["telegram"]);
    /// <summary>
    /// By default the wait ends pending with the signal marked unavailable; the waiting test swaps
    /// in an approved decision.
    /// </summary>
    public ApprovalAwaitOutcome Await { get; set; } = new(ApprovalStatus.Pending, null!, SignalUnavailable: true);
    public List<ApprovalRaiseSpec> Raised { get; } = [];
    public List<string> AwaitedWith { get; } = [];
    public Dictionary<string, ApprovalRequest> Requests { get; } = [];
    public List<(string Id, ApprovalStatus Status)> Published { get; } = [];

    public Task<ApprovalRaiseOutcome> RaiseAsync(ApprovalRaiseSpec spec, CancellationToken ct = default) { Raised.Add(spec); return Task.FromResult(Raise); }
    public Task<ApprovalAwaitOutcome> AwaitDecisionAsync(string requestId, TimeSpan wait, string consentUserId, string tokenPlugin, string tokenOp, string correlationId, CancellationToken ct = default)
    {
        // Each wait is recorded as one pipe-joined string of request id, whole seconds, user,
        // plugin and operation, so a single assert can check them all; the correlation id is not
        // recorded.
        AwaitedWith.Add($"{requestId}|{(int)wait.TotalSeconds}|{consentUserId}|{tokenPlugin}|{tokenOp}");
        return Task.FromResult(Await);
    }

    public Task SaveAsync(ApprovalRequest request, CancellationToken ct = default) { Requests[request.RequestId] = request; return Task.CompletedTask; }
    /// <summary>
    /// An unknown id yields null behind the null-forgiving operator, which lets the plugin reach
    /// its not-found path.
    /// </summary>
    public Task<ApprovalRequest> GetAsync(string requestId, CancellationToken ct = default) => Task.FromResult(Requests.GetValueOrDefault(requestId)!);
    public Task<IReadOnlyList<string>> GetActiveForUserAsync(string userId, string tenantId, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([]);
    public Task UpdateStatusAsync(string requestId, ApprovalStatus status, DateTime? approvedAt = null, string decidedBy = null!, CancellationToken ct = default)
    {
        // Replaces the stored record with a copy that has the new status; an id that was never
        // stored throws KeyNotFoundException.
        Requests[requestId] = Requests[requestId] with { Status = status };
        return Task.CompletedTask;
    }
    public Task<bool> TryClaimDecisionAsync(string requestId, CancellationToken ct = default) => Task.FromResult(true);

    public Task PublishAsync(string requestId, ApprovalStatus status, CancellationToken ct = default) { Published.Add((requestId, status)); return Task.CompletedTask; }
    /// <summary>
    /// Never reports a decision, as if every timeout ran out.
    /// </summary>
    public Task<ApprovalStatus?> WaitAsync(string requestId, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult<ApprovalStatus?>(null);

    /// <summary>
    /// The token is just its fields joined by pipes, so tests can read exactly what the plugin
    /// asked to sign.
    /// </summary>
    public string CreateSignedToken(string type, string userId, string pluginName, string operation, string correlationId)
        => $"{type}|{userId}|{pluginName}|{operation}|{correlationId}";
}

public class HumanInLoopPluginTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with an empty fake.
    /// </summary>
    private readonly Approvals _approvals = new();

    /// <summary>
    /// The same fake object fills all four service roles.
    /// </summary>
    private HumanInLoopPlugin Plugin() => new(Options.Create(new HumanInLoopOptions()), NullLogger<HumanInLoopPlugin>.Instance,
        _approvals, _approvals, _approvals, _approvals);

    /// <summary>
    /// Requests default to user u1 in tenant t1 on the user channel; without a config string,
    /// ResolvedConfig stays null.
    /// </summary>
    private static PluginRequest Request(string op, string parameters, CallerChannel channel = CallerChannel.User, string user = "u1", string? config = null) => new()
    {
        Operation = PluginOperation.Execute,
        OperationString = op,
        Parameters = JsonDocument.Parse(parameters),
        Context = ScopeContext.FromAuthenticated(user, "t1", callerChannel: channel),
        ResolvedConfig = config is null ? null : JsonDocument.Parse(config),
    };

    private static string Field(PluginResult r, string name) => r.Item!.RootElement.GetProperty(name).GetString()!;

    [Fact]
    public async Task Request_without_wait_raises_for_the_caller_and_returns_pending()
    {
        var result = await Plugin().ExecuteAsync(Request("human:request_approval", """{"prompt":"Send it?","action":"mail:send","waitSeconds":0}"""));

        Assert.True(result.Success);
        Assert.Equal("r1", Field(result, "requestId"));
        Assert.Equal("pending", Field(result, "status"));
        var spec = Assert.Single(_approvals.Raised);
        // Without validitySeconds, a user caller gets 1800 seconds, and the approvers list is
        // empty.
        Assert.Equal(("u1", "t1", "mail:send", 1800), (spec.UserId, spec.TenantId, spec.Action, (int)spec.Validity.TotalSeconds));
        Assert.Empty(spec.Approvers!);
        Assert.Empty(_approvals.AwaitedWith);
    }

    /// <summary>
    /// Cases: 10 is raised to the 60-second minimum; the string "99999" is capped at 1800 for a
    /// user; a configured maximum of 600 caps 900; an authored process naming approvers gets 604800
    /// seconds.
    /// </summary>
    [Theory]
    [InlineData("""{"prompt":"p","action":"a","waitSeconds":0,"validitySeconds":10}""", CallerChannel.User, null, 60)]
    [InlineData("""{"prompt":"p","action":"a","waitSeconds":0,"validitySeconds":"99999"}""", CallerChannel.User, null, 1800)]
    [InlineData("""{"prompt":"p","action":"a","waitSeconds":0,"validitySeconds":900}""", CallerChannel.User, """{"Plugins:HumanInLoop:MaxValiditySeconds":"600"}""", 600)]
    [InlineData("""{"prompt":"p","action":"a","waitSeconds":0,"approvers":"[\"Role:finance\"]"}""", CallerChannel.AuthoredProcess, null, 604800)]
    public async Task Validity_takes_defaults_and_caps_by_addressing(string parameters, CallerChannel channel, string? config, int expectedSeconds)
    {
        await Plugin().ExecuteAsync(Request("human:request_approval", parameters, channel, config: config));

        Assert.Equal(expectedSeconds, (int)Assert.Single(_approvals.Raised).Validity.TotalSeconds);
    }

    /// <summary>
    /// Users may neither name approvers nor turn off self-approval; a templated or unknown approver
    /// is refused even from an authored process; a missing prompt is invalid; human:approve is not
    /// an operation.
    /// </summary>
    [Theory]
    [InlineData("""{"prompt":"p","action":"a","approvers":"[\"Role:finance\"]"}""", CallerChannel.User, "APPROVERS_NOT_AUTHORED")]
    [InlineData("""{"prompt":"p","action":"a","selfApproval":false}""", CallerChannel.User, "APPROVERS_NOT_AUTHORED")]
    [InlineData("""{"prompt":"p","action":"a","approvers":"[\"{{event.owner}}\"]"}""", CallerChannel.AuthoredProcess, "INVALID_PARAMETERS")]
    [InlineData("""{"prompt":"p","action":"a","approvers":"[\"Nobody\"]"}""", CallerChannel.AuthoredProcess, "INVALID_PARAMETERS")]
    [InlineData("""{"action":"a"}""", CallerChannel.User, "INVALID_PARAMETERS")]
    [InlineData("""{"prompt":"p","action":"a"}""", CallerChannel.User, "UNKNOWN_ACTION", "human:approve")]
    public async Task Invalid_requests_are_refused_before_raising(string parameters, CallerChannel channel, string code, string op = "human:request_approval")
    {
        var result = await Plugin().ExecuteAsync(Request(op, parameters, channel));

        Assert.False(result.Success);
        Assert.Equal(code, result.ErrorCode);
        Assert.Empty(_approvals.Raised);
    }

    [Theory]
    [InlineData(ApprovalRaiseResult.NoChannel, "DELIVERY_FAILED")]
    [InlineData(ApprovalRaiseResult.Throttled, "OTP_THROTTLED")]
    [InlineData(ApprovalRaiseResult.NoEligibleApprover, "NO_ELIGIBLE_APPROVER")]
    public async Task Failed_raise_maps_to_its_code(ApprovalRaiseResult raised, string code)
    {
        // A failed raise comes with no request id and no channels.
        _approvals.Raise = new(raised, null!, []);

        var result = await Plugin().ExecuteAsync(Request("human:request_approval", """{"prompt":"p","action":"a"}"""));

        Assert.Equal(code, result.ErrorCode);
        Assert.Empty(_approvals.AwaitedWith);
    }

    [Fact]
    public async Task Waiting_request_awaits_with_the_split_action_and_returns_the_decision()
    {
        _approvals.Await = new(ApprovalStatus.Approved, "consent-tok", SignalUnavailable: false);

        var result = await Plugin().ExecuteAsync(Request("human:request_approval", """{"prompt":"p","action":"mail:send","waitSeconds":9999}"""));

        // A wait of 9999 seconds is cut to 300, and "mail:send" is split at its colon into plugin
        // "mail" and operation "send".
        Assert.Equal("r1|300|u1|mail|send", Assert.Single(_approvals.AwaitedWith));
        Assert.Equal("approved", Field(result, "status"));
        Assert.Equal("consent-tok", Field(result, "approvalToken"));
    }

    [Fact]
    public async Task Check_expires_a_lapsed_request_and_signs_an_approved_one()
    {
        // This request is still pending but expired a minute ago.
        Store("lapsed", ApprovalStatus.Pending, DateTime.UtcNow.AddMinutes(-1));
        Store("ok", ApprovalStatus.Approved, DateTime.UtcNow.AddMinutes(5));
        var plugin = Plugin();

        var lapsed = await plugin.ExecuteAsync(Request("human:check_approval", """{"requestId":"lapsed"}"""));
        var ok = await plugin.ExecuteAsync(Request("human:check_approval", """{"requestId":"ok"}"""));

        Assert.Equal("expired", Field(lapsed, "status"));
        Assert.Equal(ApprovalStatus.Expired, _approvals.Requests["lapsed"].Status);
        // Only the lapsed request publishes a status change; the approved one publishes nothing.
        Assert.Equal(("lapsed", ApprovalStatus.Expired), Assert.Single(_approvals.Published));
        // The token carries type human-approval, the request's user, the split action and "ok" as
        // its last field, which here is both the request id and the challenge id.
        Assert.Equal("human-approval|u1|mail|send|ok", Field(ok, "approvalToken"));
    }

    [Theory]
    [InlineData("missing", "u1", "NOT_FOUND")]
    [InlineData("ok", "u2", "FORBIDDEN")]
    public async Task Check_refuses_unknown_and_foreign_requests(string requestId, string user, string code)
    {
        Store("ok", ApprovalStatus.Approved, DateTime.UtcNow.AddMinutes(5));

        // With the double-dollar raw string, single braces stay literal and only {{requestId}} is
        // interpolated.
        var result = await Plugin().ExecuteAsync(Request("human:check_approval", $$"""{"requestId":"{{requestId}}"}""", user: user));

        Assert.Equal(code, result.ErrorCode);
    }

    /// <summary>
    /// Stored requests belong to u1 in t1 and were created ten minutes ago, so u2 counts as a
    /// foreign caller.
    /// </summary>
    private void Store(string id, ApprovalStatus status, DateTime expiresAt) => _approvals.Requests[id] = new ApprovalRequest
    {
        RequestId = id, UserId = "u1", TenantId = "t1", ChallengeId = id, Prompt = "p", Action = "mail:send",
        CreatedAt = DateTime.UtcNow.AddMinutes(-10), ExpiresAt = expiresAt, Status = status,
    };
}
