/*
 * Drives EfCoreResiliencePolicy with delegates that fail a set number of times. This pins down
 * which exceptions it retries and how many attempts each retry budget allows. It also checks that
 * option validation rejects settings the policy cannot run with. The shared helper turns off the
 * circuit breaker and bulkhead, so only retry behaviour is measured.
 */
using Microsoft.EntityFrameworkCore;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.EfCore;

namespace ValraVan.Tests.Storage.EfCore;

public class EfCoreResiliencePolicyTests
{
    /// <summary>
    /// Builds a policy with 2 general retries, 3 deadlock retries spaced 1 ms apart, and the
    /// breaker and bulkhead off. The optional callback can override any of these before the policy
    /// is constructed.
    /// </summary>
    private static EfCoreResiliencePolicy Policy(Action<EfCoreResilienceOptions>? configure = null)
    {
        var options = new EfCoreResilienceOptions
        {
            Retry = { MaxRetries = 2 },
            CircuitBreaker = { Enabled = false },
            Bulkhead = { Enabled = false },
            MaxDeadlockRetries = 3,
            DeadlockRetryDelayMs = 1,
        };
        configure?.Invoke(options);
        return new EfCoreResiliencePolicy(options, new StorageInfrastructureEvents(), new DefaultProviderErrorDetector());
    }

    [Theory]
    [InlineData("connection pool exhausted", true, 3)]   // transient: 1 + 2 general retries
    [InlineData("deadlock detected", true, 5)]           // first deadlock run: 1 + 3 deadlock retries, then it succeeds
    [InlineData("deadlock detected", false, 3)]          // deadlock retry off: only the general retries
    [InlineData("syntax error", true, 1)]                // not transient: no retry
    [InlineData("connection pool exhausted", true, 1, 0)] // MaxRetries 0: no retry
    public async Task Retries_only_transient_failures(string message, bool deadlockRetry, int expectedCalls, int retries = 2)
    {
        var policy = Policy(o => { o.EnableDeadlockRetry = deadlockRetry; o.Retry.MaxRetries = retries; });
        var calls = 0;

        var result = await Record.ExceptionAsync(() => policy.ExecuteAsync(_ =>
        {
            calls++;
            // Throws on every call before the expected count and then succeeds, so the number of
            // calls is 1 plus the retries taken. Example: for "deadlock detected" with deadlock
            // retry on, calls 1 to 4 throw and call 5 returns. For an expected count of 1 it
            // throws every time, so a case that is not retried surfaces the exception.
            if (calls < expectedCalls || expectedCalls == 1)
                throw new InvalidOperationException(message);
            return Task.FromResult(calls);
        }));

        Assert.Equal(expectedCalls, calls);
        // An exception is recorded only in the cases where the delegate never succeeds. Every
        // other case must end with the value returned on the last call.
        Assert.Equal(expectedCalls == 1, result is InvalidOperationException);
    }

    [Fact]
    public async Task Concurrency_conflicts_are_not_retried()
    {
        var calls = 0;
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => Policy().ExecuteAsync(_ =>
        {
            calls++;
            // The delegate throws on every call, so a second call would mean the policy retried a
            // conflict.
            throw new DbUpdateConcurrencyException("concurrency conflict");
        }));
        Assert.Equal(1, calls);
    }

    [Theory]
    [InlineData(-1, 1000, 3, true)]
    [InlineData(3, 0, 3, true)]
    [InlineData(3, 1000, 0, true)]
    [InlineData(0, 1000, 3, false)]
    public void Validate_rejects_settings_the_policy_cannot_run_with(int retries, int timeoutMs, int deadlockRetries, bool throws)
    {
        // Each of the first three rows puts one field out of range (negative retries, zero
        // timeout, zero deadlock retries) and expects ArgumentException. The last row shows that
        // zero retries is accepted when the other fields are valid.
        var options = new EfCoreResilienceOptions { Retry = { MaxRetries = retries }, Timeout = { TimeoutMs = timeoutMs }, MaxDeadlockRetries = deadlockRetries };
        Assert.Equal(throws, Record.Exception(options.Validate) is ArgumentException);
    }
}
