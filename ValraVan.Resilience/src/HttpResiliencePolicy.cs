using System.Net;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using Polly.Timeout;

namespace ValraVan.Resilience;

/// <summary>
/// Builds resilience pipelines for HTTP API calls with retry, timeout, and circuit breaker
/// </summary>
public class HttpResiliencePolicy
{
    private readonly ResiliencePipeline _pipeline;

    public HttpResiliencePolicy(
        HttpResilienceOptions options,
        string providerName,
        ILogger logger,
        Func<RetryDelayGeneratorArguments<object>, ValueTask<TimeSpan?>>? retryDelayGenerator = null)
    {
        // Build default retryable status codes (service unavailable and gateway timeout)
        var retryableStatusCodes = new HashSet<HttpStatusCode>
        {
            HttpStatusCode.ServiceUnavailable,           // 503 - Service unavailable
            HttpStatusCode.GatewayTimeout                // 504 - Gateway timeout
        };

        // Add additional status codes from options
        foreach (var statusCode in options.AdditionalRetryStatusCodes)
        {
            // Any integer casts to a status code, even one with no named value. Duplicates of 503,
            // 504 or each other merge in the set.
            retryableStatusCodes.Add((HttpStatusCode)statusCode);
        }

        // The order of strategies matters: retry is outermost, then the circuit breaker, then the
        // timeout. Each attempt gets its own timeout, the breaker counts every attempt, and
        // retries run on top of both.
        _pipeline = new ResiliencePipelineBuilder()
            // Retry with exponential backoff
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = options.Retry.MaxRetryAttempts,
                Delay = TimeSpan.FromMilliseconds(options.Retry.InitialDelayMs),
                BackoffType = DelayBackoffType.Exponential,
                MaxDelay = TimeSpan.FromMilliseconds(options.Retry.MaxDelayMs),
                UseJitter = true, // Add randomness to avoid thundering herd
                ShouldHandle = args =>
                {
                    // Retry on request failures and timeouts
                    if (args.Outcome.Exception is HttpRequestException ||
                        args.Outcome.Exception is TimeoutException ||
                        args.Outcome.Exception is TimeoutRejectedException)
                    {
                        return ValueTask.FromResult(true);
                    }

                    // Check for retryable HTTP status codes (includes additional codes from options)
                    if (args.Outcome.Result is HttpResponseMessage response)
                    {
                        // Only listed codes are retried, so other 5xx or 4xx responses go back to
                        // the caller on the first attempt.
                        return ValueTask.FromResult(retryableStatusCodes.Contains(response.StatusCode));
                    }

                    // Any other exception is not retried, including the breaker's own rejection
                    // while open, so callers see it right away.
                    return ValueTask.FromResult(false);
                },
                DelayGenerator = retryDelayGenerator, // Use custom retry delay if provided
                OnRetry = args =>
                {
                    // Exceptions are checked before the response, so a failure that carries both
                    // is logged by its message.
                    var error = args.Outcome.Exception?.Message ??
                               (args.Outcome.Result as HttpResponseMessage)?.StatusCode.ToString() ??
                               "Unknown";

                    // AttemptNumber starts at zero, hence the +1. The maximum shown is the retry
                    // count, so it is one less than the number of calls made.
                    logger.LogWarning(
                        "{Provider} API call failed (attempt {Attempt}/{MaxAttempts}). " +
                        "Retrying in {Delay}ms. Error: {Error}",
                        providerName,
                        args.AttemptNumber + 1,
                        options.Retry.MaxRetryAttempts,
                        args.RetryDelay.TotalMilliseconds,
                        error);

                    return ValueTask.CompletedTask;
                }
            })

            // Circuit breaker to prevent cascading failures
            .AddCircuitBreaker(new CircuitBreakerStrategyOptions
            {
                FailureRatio = options.CircuitBreaker.FailureThreshold,
                MinimumThroughput = options.CircuitBreaker.MinimumThroughput,
                BreakDuration = TimeSpan.FromSeconds(options.CircuitBreaker.DurationOfBreakSeconds),
                ShouldHandle = args =>
                {
                    // Count HTTP request errors as failures
                    if (args.Outcome.Exception is HttpRequestException)
                        return ValueTask.FromResult(true);

                    if (args.Outcome.Result is HttpResponseMessage response)
                    {
                        // Any 5xx counts, including codes the retry above ignores, so these can
                        // open the circuit without ever being retried.
                        var statusCode = (int)response.StatusCode;
                        // Only count 5xx errors as circuit breaker failures
                        // 4xx errors are client errors, not service issues
                        return ValueTask.FromResult(statusCode >= 500);
                    }

                    return ValueTask.FromResult(false);
                },
                OnOpened = args =>
                {
                    // While open, calls are refused without reaching the provider until the break
                    // time passes.
                    logger.LogError(
                        "Circuit breaker OPENED for {Provider} API. " +
                        "No requests will be attempted for {Duration}s",
                        providerName,
                        options.CircuitBreaker.DurationOfBreakSeconds);
                    return ValueTask.CompletedTask;
                },
                OnClosed = args =>
                {
                    logger.LogInformation(
                        "Circuit breaker CLOSED for {Provider} API. Normal operation resumed.",
                        providerName);
                    return ValueTask.CompletedTask;
                }
            })

            // Timeout for each individual attempt
            .AddTimeout(TimeSpan.FromSeconds(options.Timeout.TimeoutSeconds))

            .Build();
    }

    /// <summary>
    /// Execute an HTTP operation with resilience policies applied
    /// </summary>
    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        // The caller's token goes into the pipeline, and the operation gets the pipeline's token,
        // so both cancellation and the per-attempt timeout reach the HTTP call.
        return await _pipeline.ExecuteAsync(
            async ct => await operation(ct),
            cancellationToken);
    }
}
