/*
 * Backs approval requests with Redis in two ways: a fixed-window counter that limits how often one
 * user may raise one action in a tenant, and a pub/sub signal that wakes a waiter when a decision
 * is published. The throttle increments a key, sets its expiry only on the first hit, and returns
 * true whenever Redis throws. A waiter must be subscribed before the decider publishes, because
 * Redis does not store pub/sub messages; a missed publish leaves the waiter to time out with null.
 */
using System.Security.Cryptography;
using System.Text;
using ValraVan.Application.Abstractions.Approval;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Approval;

/// <summary>
/// Workflow-raise anti-spam: fixed window per (tenant, actor, action) in the default Redis
/// database. FAIL OPEN — an unreachable or slow Redis must never block approval creation
/// (the throttle is comfort protection, not a security boundary).
/// </summary>
public sealed class RedisApprovalRaiseThrottle : IApprovalRaiseThrottle
{
   readonly IDatabase _db;
   readonly ApprovalRaiseThrottleOptions _options;
   readonly ILogger<RedisApprovalRaiseThrottle> _logger;

   public RedisApprovalRaiseThrottle(
      IConnectionMultiplexer redis,
      IOptions<ApprovalRaiseThrottleOptions> options,
      ILogger<RedisApprovalRaiseThrottle> logger)
   {
      // -1 asks the multiplexer for its configured default database.
      _db = redis.GetDatabase(-1);
      _options = options.Value;
      _logger = logger;
   }

   public async Task<bool> TryAcquireAsync(
      string tenantId,
      string userId,
      string action,
      CancellationToken ct = default)
   {
      if (!_options.Enabled)
      {
         return true;
      }

      // User and action enter the key as the first 16 hex characters of their SHA-256, giving a
      // fixed-size segment for any input; tenantId goes in unchanged.
      var key = $"approval:raise:{tenantId}:{Hash(userId)}:{Hash(action)}";

      try
      {
         var count = await _db.StringIncrementAsync(key).ConfigureAwait(false);
         // Expiry is set only when the counter is created, so the window runs from the first raise
         // and does not slide.
         if (count == 1)
         {
            // A WindowSeconds of 5 becomes 10; the default 600 is kept.
            await _db.KeyExpireAsync(
               key, TimeSpan.FromSeconds(Math.Clamp(_options.WindowSeconds, 10, 86400)))
               .ConfigureAwait(false);
         }
         // With MaxPerWindow 5, counts 1 to 5 pass and the sixth fails until the key expires; zero
         // or negative limits act as 1.
         return count <= Math.Max(1, _options.MaxPerWindow);
      }
      catch (Exception ex)
      {
         _logger.LogWarning(ex, "Approval raise throttle unavailable; failing open");
         return true;
      }
   }

   /// <summary>
   /// A null value hashes the same as an empty string.
   /// </summary>
   static string Hash(string value)
      => Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)))[..16]
         .ToLowerInvariant();
}

public sealed class ApprovalRaiseThrottleOptions
{
   public bool Enabled { get; set; } = true;
   public int MaxPerWindow { get; set; } = 5;
   public int WindowSeconds { get; set; } = 600;
}

/// <summary>
/// Approval resume via Redis pub/sub: the waiter subscribes to a per-request channel, the
/// decider publishes after the status transition — skipping the DB-poll interval.
/// </summary>
public sealed class RedisApprovalSignal : IApprovalSignal
{
   const string ChannelPrefix = "approval:signal:";

   readonly IConnectionMultiplexer _redis;

   public RedisApprovalSignal(IConnectionMultiplexer redis) => _redis = redis;

   public Task PublishAsync(string requestId, ApprovalStatus status, CancellationToken ct = default)
      => _redis.GetSubscriber().PublishAsync(
         RedisChannel.Literal(ChannelPrefix + requestId), status.ToString().ToLowerInvariant());

   public async Task<ApprovalStatus?> WaitAsync(
      string requestId, TimeSpan timeout, CancellationToken ct = default)
   {
      var channel = RedisChannel.Literal(ChannelPrefix + requestId);
      var sub = _redis.GetSubscriber();

      var tcs = new TaskCompletionSource<ApprovalStatus?>(
         TaskCreationOptions.RunContinuationsAsynchronously);
      // Parsing ignores case, matching the lowercase name PublishAsync sends; unparseable payloads
      // are ignored.
      Action<RedisChannel, RedisValue> handler = (_, payload) =>
      {
         if (Enum.TryParse<ApprovalStatus>(payload.ToString(), true, out var status))
            tcs.TrySetResult(status);
      };

      await sub.SubscribeAsync(channel, handler);
      try
      {
         using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
         cts.CancelAfter(timeout);
         // Timeout or caller cancellation completes with null instead of throwing; TrySetResult
         // lets whichever comes first win.
         using var registration = cts.Token.Register(() => tcs.TrySetResult(null));
         return await tcs.Task;
      }
      finally
      {
         await sub.UnsubscribeAsync(channel, handler);
      }
   }
}
