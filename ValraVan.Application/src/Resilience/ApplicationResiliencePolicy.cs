/*
 * Runs application calls into infrastructure through one Polly pipeline built in the constructor.
 * Strategies added first sit outermost, so each call passes through retry, then the circuit
 * breaker, then the timeout. The timeout therefore limits each attempt, not the whole retried
 * call. Both ExecuteAsync overloads hand their delegate to that same pipeline.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using Polly.Timeout;

namespace ValraVan.Application.Resilience;

/// <summary>
/// Resilience pipeline for Application → Infrastructure calls.
/// Retries transient failures, fails fast when circuit is open.
/// </summary>
public class ApplicationResiliencePolicy : IApplicationResiliencePolicy
{
    /// <summary>
    /// Built once, so the circuit breaker's failure counts and open state are shared by every call
    /// through this instance.
    /// </summary>
    private readonly ResiliencePipeline _pipeline;
    private readonly ILogger<ApplicationResiliencePolicy> _logger;

    public ApplicationResiliencePolicy(
        ApplicationResilienceOptions options,
        ILogger<ApplicationResiliencePolicy> logger)
    {
        _logger = logger;

        // Retry handles HttpRequestException, TimeoutException, TaskCanceledException and the
        // inner timeout's TimeoutRejectedException. With the defaults this gives 3 retries, with
        // exponential delays near 500, 1000 and 2000 ms before jitter.
        _pipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = options.Retry.MaxRetryAttempts,
                Delay = TimeSpan.FromMilliseconds(options.Retry.InitialDelayMs),
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                ShouldHandle = args => args.Outcome.Exception is not null
                    ? ValueTask.FromResult(args.Outcome.Exception is HttpRequestException
                                         or TimeoutException
                                         or TimeoutRejectedException
                                         or TaskCanceledException)
                    : ValueTask.FromResult(false),
                OnRetry = args =>
                {
                    var error = args.Outcome.Exception?.Message ?? "Unknown error";
                    // AttemptNumber counts from zero, so with the default of 3 the log lines read
                    // attempt 1/3, 2/3 and 3/3.
                    _logger.LogWarning(
                        "Application operation failed (attempt {Attempt}/{MaxAttempts}). Retrying in {Delay}ms. Error: {Error}",
                        args.AttemptNumber + 1,
                        options.Retry.MaxRetryAttempts,
                        args.RetryDelay.TotalMilliseconds,
                        error);
                    return ValueTask.CompletedTask;
                }
            })
            .AddCircuitBreaker(new CircuitBreakerStrategyOptions
            {
                FailureRatio = options.CircuitBreaker.FailureThreshold,
                MinimumThroughput = options.CircuitBreaker.MinimumThroughput,
                BreakDuration = TimeSpan.FromSeconds(options.CircuitBreaker.DurationOfBreakSeconds),
                ShouldHandle = args => args.Outcome.Exception is HttpRequestException or TaskCanceledException
                    ? ValueTask.FromResult(true)
                    : ValueTask.FromResult(false),
                OnOpened = args =>
                {
                    // The breaker counts only HttpRequestException and TaskCanceledException, so a
                    // timeout is retried but never moves it. It opens once MinimumThroughput calls
                    // are sampled and the failure ratio reaches FailureThreshold, e.g. 5 of 10
                    // with defaults.
                    _logger.LogError(
                        "Circuit breaker OPENED for application operations. No requests for {Duration}s",
                        options.CircuitBreaker.DurationOfBreakSeconds);
                    return ValueTask.CompletedTask;
                },
                OnClosed = args =>
                {
                    _logger.LogInformation("Circuit breaker CLOSED. Normal operation resumed.");
                    return ValueTask.CompletedTask;
                },
                OnHalfOpened = args =>
                {
                    // While open, calls fail with BrokenCircuitException, which the retry does not
                    // handle. After BreakDuration a trial call decides whether the breaker closes
                    // again.
                    _logger.LogInformation("Circuit breaker HALF-OPEN. Testing service recovery.");
                    return ValueTask.CompletedTask;
                }
            })
            .AddTimeout(TimeSpan.FromSeconds(options.Timeout.TimeoutSeconds))
            .Build();
    }

    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        // The pipeline's token is passed into the operation, so the operation must observe ct for
        // the timeout to stop it.
        return await _pipeline.ExecuteAsync(
            async ct => await operation(ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        await _pipeline.ExecuteAsync(
            async ct =>
            {
                await operation(ct).ConfigureAwait(false);
                return 0; // Dummy value for non-generic
            },
            cancellationToken).ConfigureAwait(false);
    }
}
