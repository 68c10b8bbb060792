/*
 * Keeps approval requests in Redis: each request is stored as JSON under its own key, and a sorted
 * set per tenant and user lists the IDs of pending requests, ordered by creation time. SaveAsync
 * writes the request and adds it to or removes it from that set in one batch, giving both keys an
 * expiry based on the request's remaining lifetime. UpdateStatusAsync reads a request, rewrites it
 * through SaveAsync, and removes non-pending ones from the set. TryClaimDecisionAsync writes a
 * separate marker key only if none exists, so only the first caller for a request wins the claim.
 */
using ValraVan.Application.Abstractions.Approval;
using StackExchange.Redis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Infrastructure.Approval;

public sealed class RedisApprovalStore : IApprovalRequestStore
{
  private const string ReqPrefix = "approval:req:";
  private const string UserPrefix = "approval:user:";
  private const string ClaimPrefix = "approval:decided:";

  private static readonly JsonSerializerOptions Json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true,
    Converters = { new JsonStringEnumConverter() }
  };

  private readonly IDatabase _db;

  public RedisApprovalStore(IConnectionMultiplexer redis)
  {
    _db = redis.GetDatabase();
  }

  public async Task SaveAsync(ApprovalRequest request, CancellationToken ct = default)
  {
    // Twice the time left before expiry: an ExpiresAt ten minutes ahead gives 20 minutes, while an
    // already expired request gives a negative span that the next line raises to one minute.
    var ttl = (request.ExpiresAt - DateTime.UtcNow) * 2;
    if (ttl < TimeSpan.FromMinutes(1)) ttl = TimeSpan.FromMinutes(1);

    var json = JsonSerializer.Serialize(request, Json);
    var batch = _db.CreateBatch();

    var t1 = batch.StringSetAsync(ReqKey(request.RequestId), json, ttl);

    Task<bool> t2 = request.Status == ApprovalStatus.Pending
        ? batch.SortedSetAddAsync(UserKey(request.UserId, request.TenantId),
                                  request.RequestId,
                                  request.CreatedAt.Ticks)
        : batch.SortedSetRemoveAsync(UserKey(request.UserId, request.TenantId),
                                     request.RequestId);

    // Each save may only lengthen the index's expiry, so the set lives as long as its
    // longest-lived saved request.
    var currentIndexTtl = await _db.KeyTimeToLiveAsync(UserKey(request.UserId, request.TenantId));
    // The TTL is read by a separate call before the batch runs. A null result, for a missing key
    // or one without expiry, falls back to the request's own ttl.
    var indexTtl = currentIndexTtl is { } current && current > ttl ? current : ttl;
    var t3 = batch.KeyExpireAsync(UserKey(request.UserId, request.TenantId), indexTtl);

    batch.Execute();
    await Task.WhenAll(t1, t2, t3);
  }

  public async Task<ApprovalRequest?> GetAsync(string requestId, CancellationToken ct = default)
  {
    var raw = await _db.StringGetAsync(ReqKey(requestId));
    return raw.IsNullOrEmpty ? null : JsonSerializer.Deserialize<ApprovalRequest>((string)raw!, Json);
  }

  public async Task<IReadOnlyList<string>> GetActiveForUserAsync(
      string userId, string tenantId, CancellationToken ct = default)
  {
    var members = await _db.SortedSetRangeByRankAsync(
        UserKey(userId, tenantId), 0, -1, Order.Descending);
    // Descending rank puts the request with the newest CreatedAt first.
    return members.Where(e => !e.IsNullOrEmpty).Select(e => (string)e!).ToList();
  }

  public async Task<bool> TryClaimDecisionAsync(string requestId, CancellationToken ct = default)
  {
    var ttl = TimeSpan.FromHours(24);
    var req = await GetAsync(requestId, ct);
    if (req is not null)
    {
      var fromRequest = (req.ExpiresAt - DateTime.UtcNow) * 2;
      if (fromRequest > ttl) ttl = fromRequest;
    }

    // Returns true only when no claim key exists yet. The key lives at least 24 hours, or longer
    // when the request expires later: 20 hours left gives 40.
    return await _db.StringSetAsync(ClaimKey(requestId), "1", ttl, When.NotExists);
  }

  public async Task UpdateStatusAsync(
      string requestId,
      ApprovalStatus status,
      DateTime? approvedAt,
      string? decidedBy = null,
      CancellationToken ct = default)
  {
    var existing = await GetAsync(requestId, ct);
    if (existing is null) return;

    // A null decidedBy keeps the decider already recorded.
    var updated = existing with
    {
      Status = status,
      ApprovedAt = approvedAt,
      DecidedBy = decidedBy ?? existing.DecidedBy
    };

    await SaveAsync(updated, ct);

    if (status != ApprovalStatus.Pending)
      await _db.SortedSetRemoveAsync(
          UserKey(existing.UserId, existing.TenantId), requestId);
  }

  private static string ReqKey(string requestId) => ReqPrefix + requestId;

  private static string ClaimKey(string requestId) => ClaimPrefix + requestId;

  /// <summary>
  /// The tenant comes before the user, so the same user ID in two tenants gets separate sets.
  /// </summary>
  private static string UserKey(string userId, string tenantId)
      => UserPrefix + tenantId + ":" + userId;
}
