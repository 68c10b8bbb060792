using ValraVan.Plugin.Telegram;

namespace ValraVan.Tests.Plugins.Telegram;

/// <summary>Bind codes against the real Redis on 127.0.0.1:6379.</summary>
public class BindCodeStoreTests
{
    private readonly RedisBindCodeStore _store = new(TestRedis.Connection);

    [Fact]
    public async Task Issued_code_redeems_once_to_its_user_and_tenant()
    {
        var (code, expiresAt) = await _store.IssueAsync("u1", "t1", TimeSpan.FromMinutes(5));

        Assert.True(RedisBindCodeStore.LooksLikeBindCode(code));
        Assert.InRange(expiresAt, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
        // The deep link delivers the code as "/start CODE"; case is not significant.
        Assert.Equal(new BindCodeRedemption("u1", "t1"), await _store.RedeemAsync("/start " + code.ToLowerInvariant()));
        Assert.Null(await _store.RedeemAsync(code));
    }

    [Fact]
    public async Task Expired_or_unknown_code_does_not_redeem()
    {
        var (code, _) = await _store.IssueAsync("u1", "t1", TimeSpan.FromMilliseconds(200));
        await Task.Delay(500);

        Assert.Null(await _store.RedeemAsync(code));
        Assert.Null(await _store.RedeemAsync("BIND-ZZZZZZZZ"));
    }

    [Theory]
    [InlineData("BIND-ABCD2345", true)]
    [InlineData("  /start bind-abcd2345 ", true)]
    [InlineData("BIND-ABCD234", false)]    // too short
    [InlineData("BIND-ABCD234O", false)]   // O is not in the code alphabet
    [InlineData("hello there", false)]
    [InlineData("", false)]
    public void Bind_code_shape(string text, bool expected)
        => Assert.Equal(expected, RedisBindCodeStore.LooksLikeBindCode(text));
}
