/*
 * Exercises RedisApprovalStore on a shared Redis test database. It covers saving requests, listing
 * a user's active request ids per tenant, a decision that can be claimed only once, and the TTLs
 * set on request and index keys. Ids come from NewId, so runs do not collide.
 */
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Infrastructure.Approval;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisApprovalStoreTests
{
    /// <summary>
    /// ExpiresAt is now plus validFor, so a negative span gives a request that has already expired.
    /// </summary>
    private static ApprovalRequest Request(string user, string tenant, TimeSpan validFor) => new()
    {
        RequestId = RedisTestDb.NewId("req"), UserId = user, TenantId = tenant, ChallengeId = "c",
        Prompt = "deploy?", Action = "POST", CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow + validFor,
    };

    [Fact]
    public async Task Pending_requests_are_listed_per_tenant_and_a_decision_is_claimed_once()
    {
        var store = new RedisApprovalStore(RedisTestDb.Redis);
        var user = RedisTestDb.NewId("user");
        var req = Request(user, "t1", TimeSpan.FromMinutes(10));
        await store.SaveAsync(req);

        Assert.Equal([req.RequestId], await store.GetActiveForUserAsync(user, "t1"));
        Assert.Empty(await store.GetActiveForUserAsync(user, "t2"));

        // The first claim wins and a second returns false, so only one decision can proceed.
        Assert.True(await store.TryClaimDecisionAsync(req.RequestId));
        Assert.False(await store.TryClaimDecisionAsync(req.RequestId));

        await store.UpdateStatusAsync(req.RequestId, ApprovalStatus.Approved, DateTime.UtcNow, "boss");
        var saved = await store.GetAsync(req.RequestId);
        Assert.Equal((ApprovalStatus.Approved, "boss"), (saved!.Status, saved.DecidedBy));
        // Once its status is Approved, the request drops out of the user's active list.
        Assert.Empty(await store.GetActiveForUserAsync(user, "t1"));
    }

    [Fact]
    public async Task Saving_a_request_near_its_expiry_keeps_the_users_index_for_the_longer_lived_ones()
    {
        var store = new RedisApprovalStore(RedisTestDb.Redis);
        var user = RedisTestDb.NewId("user");
        await store.SaveAsync(Request(user, "t1", TimeSpan.FromMinutes(30)));
        // The 20-second request is saved last, yet the index keeps about 60 minutes, twice the
        // 30-minute request's life, instead of shrinking to the short one.
        await store.SaveAsync(Request(user, "t1", TimeSpan.FromSeconds(20)));

        // The per-user index key is approval:user: followed by the tenant, a colon and the user
        // id.
        var ttl = await RedisTestDb.Redis.GetDatabase().KeyTimeToLiveAsync("approval:user:t1:" + user);
        Assert.InRange(ttl!.Value.TotalMinutes, 59.5, 60);
    }

    /// <summary>
    /// With 30 minutes left, the key approval:req:{id} gets a 60-minute TTL.
    /// </summary>
    [Theory]
    [InlineData(30, 60)] // kept for twice the remaining lifetime
    [InlineData(-5, 1)]  // already expired: one-minute floor
    public async Task A_request_is_kept_for_twice_its_remaining_life(int validMinutes, int expectedTtlMinutes)
    {
        var store = new RedisApprovalStore(RedisTestDb.Redis);
        var req = Request(RedisTestDb.NewId("user"), "t1", TimeSpan.FromMinutes(validMinutes));
        await store.SaveAsync(req);

        var ttl = await RedisTestDb.Redis.GetDatabase().KeyTimeToLiveAsync("approval:req:" + req.RequestId);
        // Half a minute of slack covers the time between the save and the TTL read.
        Assert.InRange(ttl!.Value.TotalMinutes, expectedTtlMinutes - 0.5, expectedTtlMinutes);
    }
}
