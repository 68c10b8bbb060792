/*
 * Drives HttpResiliencePolicy with fake HTTP calls to check its retries, its per-attempt timeout
 * and its circuit breaker. Each test counts how often the delegate runs, because that count is the
 * visible effect of a retry or of an open circuit. The delay callback passed to the constructor
 * always returns zero, so retries happen without waiting.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Polly.CircuitBreaker;
using ValraVan.Resilience;

namespace ValraVan.Tests.Resilience;

public class HttpResiliencePolicyTests
{
    /// <summary>
    /// Retry count and minimum throughput are the knobs the tests vary. extraCodes adds status
    /// codes to the set that is retried.
    /// </summary>
    private static HttpResiliencePolicy Policy(int retries, int minimumThroughput = 100, params int[] extraCodes) => new(
        HttpResilienceOptions.Create(retries, 1, 1, 30, 0.5, minimumThroughput, 30, extraCodes),
        "test", NullLogger.Instance, _ => ValueTask.FromResult<TimeSpan?>(TimeSpan.Zero));

    [Theory]
    [InlineData(503, 0, 4)]
    [InlineData(504, 0, 4)]
    [InlineData(500, 0, 1)]
    [InlineData(429, 0, 1)]
    [InlineData(429, 429, 4)]
    public async Task Listed_status_codes_are_retried_up_to_the_retry_count(int status, int extraCode, int expectedCalls)
    {
        // With 3 retries, a retried status runs 4 times in all. 503 and 504 are retried by
        // default. 500 and 429 run once unless listed, and listing 429 gives it 4 calls too.
        var policy = Policy(3, extraCodes: extraCode == 0 ? [] : [extraCode]);
        var calls = 0;

        var response = await policy.ExecuteAsync(_ =>
        {
            calls++;
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status));
        });

        // Once retries run out, the last response is returned as-is, not turned into an exception.
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(expectedCalls, calls);
    }

    [Fact]
    public async Task Request_failures_are_retried_then_surface()
    {
        var calls = 0;
        // A thrown HttpRequestException is retried twice, so the delegate runs 3 times before the
        // exception reaches the caller.
        await Assert.ThrowsAsync<HttpRequestException>(() => Policy(2).ExecuteAsync<HttpResponseMessage>(_ =>
        {
            calls++;
            throw new HttpRequestException("down");
        }));
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task An_attempt_that_times_out_is_retried()
    {
        // These options differ from the helper's in one argument, 1 instead of 30. The first
        // attempt below can only end through cancellation of its token.
        var policy = new HttpResiliencePolicy(HttpResilienceOptions.Create(2, 1, 1, 1, 0.5, 100, 30),
            "test", NullLogger.Instance, _ => ValueTask.FromResult<TimeSpan?>(TimeSpan.Zero));
        var calls = 0;

        var response = await policy.ExecuteAsync(async ct =>
        {
            if (++calls == 1)
                await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage(HttpStatusCode.OK);
        });

        Assert.Equal((HttpStatusCode.OK, 2), (response.StatusCode, calls));
    }

    [Theory]
    [InlineData(500, true)]
    [InlineData(404, false)]
    public async Task Server_errors_open_the_circuit_and_client_errors_do_not(int status, bool opens)
    {
        // A 500 is not retried, so two calls give two recorded failures. With a minimum throughput
        // of 2, the 500 case trips the breaker, and the third call is refused without running the
        // delegate; calls stays at 2. A 404 does not count as a failure, so the third call runs.
        var policy = Policy(1, minimumThroughput: 2);
        var calls = 0;
        Task<HttpResponseMessage> Call() => policy.ExecuteAsync(_ =>
        {
            calls++;
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)status));
        });

        await Call();
        await Call();

        if (opens)
        {
            await Assert.ThrowsAsync<BrokenCircuitException>(Call);
            Assert.Equal(2, calls);
        }
        else
        {
            await Call();
            Assert.Equal(3, calls);
        }
    }
}
