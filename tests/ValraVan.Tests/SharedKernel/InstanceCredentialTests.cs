/*
 * Checks that InstanceCredential.Issue makes a Base64 token tied to a key, an audience, a
 * fingerprint and an expiry. TryRead must give back the fingerprint only when all of these match
 * at the time passed in.
 */
using System.Text;
using ValraVan.SharedKernel;

namespace ValraVan.Tests.SharedKernel;

public class InstanceCredentialTests
{
    private static readonly byte[] Key = Encoding.UTF8.GetBytes("issuer-key-for-tests-0123456789ab");
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void An_issued_ticket_reads_back_its_fingerprint()
    {
        // The token expires five minutes after Now.
        var token = InstanceCredential.Issue(Key, "api", "fp-1", Now.AddMinutes(5));

        Assert.True(InstanceCredential.TryRead(Key, "api", token, Now, out var fingerprint));
        Assert.Equal("fp-1", fingerprint);
    }

    [Theory]
    [InlineData("other-audience", 0, false, false)]
    [InlineData("api", 10, false, false)]
    [InlineData("api", 0, true, false)]
    [InlineData("api", 0, false, true)]
    public void Wrong_audience_expiry_tampering_or_key_is_refused(string audience, int minutesLater, bool tamper, bool otherKey)
    {
        var token = InstanceCredential.Issue(Key, "api", "fp-1", Now.AddMinutes(5));
        if (tamper)
        {
            var bytes = Convert.FromBase64String(token);
            // Flipping the lowest bit of the last decoded byte keeps the token valid Base64 while
            // changing its content.
            bytes[^1] ^= 1;
            token = Convert.ToBase64String(bytes);
        }
        var key = otherKey ? Encoding.UTF8.GetBytes("another-key") : Key;

        Assert.False(InstanceCredential.TryRead(key, audience, token, Now.AddMinutes(minutesLater), out _));
    }
}
