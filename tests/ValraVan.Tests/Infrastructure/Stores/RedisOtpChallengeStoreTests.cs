/*
 * Tests the Redis-backed OTP challenge store against a live Redis database. Each test resolves the
 * store and hasher from the real service registration and creates a challenge whose stored hash is
 * of the code "123456". It then drives VerifyAsync with wrong, right and repeated codes. The
 * checks cover single use after a success, the attempt limit and expiry.
 */
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Application.Abstractions;
using ValraVan.Infrastructure.Otp;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisOtpChallengeStoreTests
{
    private static (IOtpChallengeStore Store, IOtpCodeHasher Hasher) Resolve()
    {
        // The hasher comes from the same container with a fixed pepper, so the hash Create stores
        // is made with the options the registered services use.
        var sp = new ServiceCollection().AddLogging().AddSingleton(RedisTestDb.Redis).AddOtpServices()
            .Configure<OtpHasherOptions>(o => o.Pepper = "test-pepper").BuildServiceProvider();
        return (sp.GetRequiredService<IOtpChallengeStore>(), sp.GetRequiredService<IOtpCodeHasher>());
    }

    private static async Task<string> Create(IOtpChallengeStore store, IOtpCodeHasher hasher, TimeSpan validFor, int maxAttempts = 3)
    {
        // A unique id keeps runs apart on the shared test database, and it is also passed into
        // Hash along with the code.
        var id = RedisTestDb.NewId("otp");
        return await store.CreateAsync(new OtpChallenge
        {
            ChallengeId = id, CodeHash = hasher.Hash(id, "123456"), UserId = "u", TenantId = "t",
            CorrelationId = "corr", ExpiresAt = DateTime.UtcNow + validFor, MaxAttempts = maxAttempts,
            PluginName = "mail", Operation = "send",
        });
    }

    [Fact]
    public async Task The_right_code_verifies_once_after_a_wrong_one()
    {
        var (store, hasher) = Resolve();
        var id = await Create(store, hasher, TimeSpan.FromMinutes(5));

        Assert.Equal("Invalid code", (await store.VerifyAsync(id, "000000")).Error);
        Assert.Equal(new OtpVerifyResult(true, null!, "mail", "send", "corr"), await store.VerifyAsync(id, "123456"));
        Assert.False((await store.VerifyAsync(id, "123456")).Verified); // consumed
    }

    [Fact]
    public async Task Too_many_wrong_codes_or_expiry_invalidate_the_challenge()
    {
        var (store, hasher) = Resolve();
        var limited = await Create(store, hasher, TimeSpan.FromMinutes(5), maxAttempts: 2);
        await store.VerifyAsync(limited, "000000");
        // With maxAttempts 2, the first wrong code counts as one attempt and the second wrong code
        // gets the "Too many attempts" error. After that, even the right code fails.
        Assert.StartsWith("Too many attempts", (await store.VerifyAsync(limited, "111111")).Error);
        Assert.False((await store.VerifyAsync(limited, "123456")).Verified);

        // A negative validity puts ExpiresAt one second in the past, so even the right code is
        // refused as expired.
        var expired = await Create(store, hasher, TimeSpan.FromSeconds(-1));
        Assert.Equal("Challenge expired", (await store.VerifyAsync(expired, "123456")).Error);
    }
}
