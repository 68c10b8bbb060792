/*
 * Tests the generic webhook receiver by building a new controller for every request. Each
 * controller gets an in-memory configuration holding the shared secret, a Redis inbox on the test
 * database, and a DefaultHttpContext whose raw body and signature header are set by hand. Sign
 * computes the signature the receiver expects, and Status pulls the HTTP status out of whatever
 * result comes back. The cases cover a first accept followed by a duplicate refusal, signatures
 * that are missing, malformed or made with another key, a receiver with no secret, and a body with
 * no event id.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Api.Controllers;
using ValraVan.Infrastructure.Messaging;
using ValraVan.Tests.Infrastructure.Stores;

namespace ValraVan.Tests.Api;

/// <summary>
/// The generic webhook receiver: HMAC-SHA256 over the raw body, then an idempotent add to the
/// Redis inbox.
/// </summary>
public class WebhookControllerTests
{
    private const string Secret = "s3cret";

    /// <summary>
    /// Every call builds a separate controller, but all of them write to the same Redis test
    /// database. A second controller given the same body therefore sees the event id stored by the
    /// first one.
    /// </summary>
    private static WebhookController Controller(string? secret, string body, string? signature)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Webhook:SharedSecret"] = secret })
            .Build();
        var inbox = new RedisInbox(RedisTestDb.Redis,
            Options.Create(new RedisInboxOptions { Database = RedisTestDb.Database }),
            NullLogger<RedisInbox>.Instance);
        var http = new DefaultHttpContext();
        // The body is given as a fresh MemoryStream of the exact UTF-8 bytes that Sign hashes, so
        // the controller verifies the same bytes the test signed.
        http.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        // A null signature leaves the header out altogether, which is the missing-signature case.
        if (signature is not null) http.Request.Headers["X-Webhook-Signature"] = signature;
        return new WebhookController(inbox, config, NullLogger<WebhookController>.Instance)
        {
            ControllerContext = new ControllerContext { HttpContext = http }
        };
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase hex. The accept test lowercases the result and still
    /// expects 200, so the receiver's comparison must ignore hex case.
    /// </summary>
    internal static string Sign(string body, string secret) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Results that do not implement IStatusCodeActionResult map to null, which fails every status
    /// assertion.
    /// </summary>
    private static int? Status(IActionResult result) => result switch
    {
        IStatusCodeActionResult s => s.StatusCode,
        _ => null,
    };

    [Fact]
    public async Task Signed_event_is_accepted_once_then_refused_as_duplicate()
    {
        // The $$ raw string makes doubled braces the interpolation marks, so single braces stay as
        // literal JSON.
        var body = $$"""{"eventId":"{{RedisTestDb.NewId("wh")}}","eventType":"build.done","data":"x"}""";
        var signature = Sign(body, Secret).ToLowerInvariant();

        Assert.Equal(200, Status(await Controller(Secret, body, signature).Receive(default)));
        // The body and signature are identical to the first call, so the 409 can only come from
        // the inbox already holding this eventId.
        Assert.Equal(409, Status(await Controller(Secret, body, signature).Receive(default)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("00")]
    [InlineData("wrong-secret")]
    public async Task Missing_or_wrong_signature_is_unauthorized(string? signatureKind)
    {
        const string body = """{"eventId":"e1"}""";
        // "00" is well-formed hex that is not the signature, and "wrong-secret" is a correct HMAC
        // made with the key "other".
        var signature = signatureKind == "wrong-secret" ? Sign(body, "other") : signatureKind;
        Assert.Equal(401, Status(await Controller(Secret, body, signature).Receive(default)));
    }

    [Fact]
    public async Task Receiver_refuses_everything_without_a_secret_and_a_body_without_event_id()
    {
        const string noId = """{"eventType":"x"}""";
        // With no secret configured, the receiver answers 503 even to a body correctly signed with
        // Secret. With the secret present, the same body fails with 400 only because it has no
        // eventId.
        Assert.Equal(503, Status(await Controller(null, noId, Sign(noId, Secret)).Receive(default)));
        Assert.Equal(400, Status(await Controller(Secret, noId, Sign(noId, Secret)).Receive(default)));
    }
}
