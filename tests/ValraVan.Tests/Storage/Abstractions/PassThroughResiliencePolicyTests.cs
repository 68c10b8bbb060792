/*
 * Checks that PassThroughResiliencePolicy.Instance adds no resilience. It runs the delegate once
 * with the caller's token, lets exceptions through, and reports zero retries with the circuit
 * breaker and bulkhead turned off.
 */
using ValraVan.Storage.Abstractions;

namespace ValraVan.Tests.Storage.Abstractions;

public class PassThroughResiliencePolicyTests
{
    [Fact]
    public async Task Runs_the_operation_once_with_the_callers_token_and_passes_failures_through()
    {
        var policy = PassThroughResiliencePolicy.Instance;
        using var cts = new CancellationTokenSource();
        var calls = 0;

        // The assertion inside the delegate checks that the token reaches it unchanged.
        var result = await policy.ExecuteAsync(ct => { calls++; Assert.Equal(cts.Token, ct); return Task.FromResult(7); }, cts.Token);
        // The throwing delegate runs once with no retry, which brings the total call count to 2.
        await Assert.ThrowsAsync<TimeoutException>(() => policy.ExecuteAsync(_ => { calls++; throw new TimeoutException(); }));

        Assert.Equal(7, result);
        Assert.Equal(2, calls);
        Assert.Equal(0, policy.Retry.MaxRetries);
        Assert.False(policy.CircuitBreaker.Enabled);
        Assert.False(policy.Bulkhead.Enabled);
        // Null is refused before any task exists, not as a faulted task.
        Assert.IsType<ArgumentNullException>(Record.Exception(() => { _ = policy.ExecuteAsync((Func<CancellationToken, Task>)null!); }));
    }
}
