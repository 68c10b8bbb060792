/*
 * Wraps Qdrant calls in one Polly pipeline, built once in the constructor from
 * QdrantResilienceOptions and reused by every ExecuteAsync call. Strategies are layered in the
 * order added, outermost first: an optional concurrency limiter, an optional circuit breaker,
 * retry, then a per-attempt timeout. Two predicates decide which failures the retry and breaker
 * layers react to. Retry and breaker callbacks report through the shared
 * StorageInfrastructureEvents, tagging every event with the name Qdrant.
 */
using ValraVan.Storage.Abstractions;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;

namespace ValraVan.Storage.Qdrant;

/// <summary>
/// Resilience policy implementation using Polly for Qdrant operations.
/// </summary>
public class QdrantResiliencePolicy : IResiliencePolicy
{
    /// <summary>
    /// The pipeline holds breaker state and limiter permits, so these limits apply across all
    /// callers of this instance.
    /// </summary>
    private readonly ResiliencePipeline _pipeline;
    private readonly StorageInfrastructureEvents _events;
    private readonly QdrantResilienceOptions _options;

    /// <summary>
    /// Gets the retry policy configuration.
    /// </summary>
    public RetryPolicyOptions Retry => _options.Retry;

    /// <summary>
    /// Gets the timeout policy configuration.
    /// </summary>
    public TimeoutPolicyOptions Timeout => _options.Timeout;

    /// <summary>
    /// Gets the circuit breaker policy configuration.
    /// </summary>
    public CircuitBreakerPolicyOptions CircuitBreaker => _options.CircuitBreaker;

    /// <summary>
    /// Gets the bulkhead policy configuration.
    /// </summary>
    public BulkheadPolicyOptions Bulkhead => _options.Bulkhead;

    /// <summary>
    /// Initializes a new instance of the <see cref="QdrantResiliencePolicy"/> class.
    /// </summary>
    /// <param name="options">The resilience options.</param>
    /// <param name="events">The storage infrastructure events.</param>
    public QdrantResiliencePolicy(
        QdrantResilienceOptions options,
        StorageInfrastructureEvents events)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        // Must run after both fields are set, because BuildPipeline reads _options directly and
        // its callbacks capture _events.
        _pipeline = BuildPipeline();
    }

    private ResiliencePipeline BuildPipeline()
    {
        var builder = new ResiliencePipelineBuilder();

        // Bulkhead (concurrency limiter)
        if (_options.Bulkhead.Enabled)
        {
            // Outermost layer: at most MaxConcurrency operations run at once and up to
            // MaxQueuedActions wait, and further calls are rejected here without reaching the
            // breaker or retry layers.
            builder.AddConcurrencyLimiter(new System.Threading.RateLimiting.ConcurrencyLimiterOptions
            {
                PermitLimit = _options.Bulkhead.MaxConcurrency,
                QueueLimit = _options.Bulkhead.MaxQueuedActions
            });
        }

        // Circuit breaker
        if (_options.CircuitBreaker.Enabled)
        {
            // Trips on a ratio, not a count: once at least MinimumThroughput calls finish within a
            // 10-second window and half or more are handled failures, it opens for
            // DurationOfBreakMs. Sitting outside retry, it sees one outcome per call, after
            // retries are used up.
            builder.AddCircuitBreaker(new CircuitBreakerStrategyOptions
            {
                FailureRatio = 0.5,
                SamplingDuration = TimeSpan.FromSeconds(10),
                MinimumThroughput = _options.CircuitBreaker.MinimumThroughput,
                BreakDuration = TimeSpan.FromMilliseconds(_options.CircuitBreaker.DurationOfBreakMs),
                ShouldHandle = args => ValueTask.FromResult(
                    IsCircuitBreakerFailure(args.Outcome.Exception)),
                OnOpened = args =>
                {
                    // ConsecutiveFailures is filled from the configured FailureThreshold rather
                    // than a measured count, and an InvalidOperationException is supplied when the
                    // outcome has no exception, so LastException is never null.
                    _events.RaiseCircuitBreakerOpened(new CircuitBreakerOpenedEventArgs
                    {
                        ProviderType = "Qdrant",
                        ConnectionName = "Qdrant",
                        ConsecutiveFailures = _options.CircuitBreaker.FailureThreshold,
                        BreakDuration = args.BreakDuration,
                        LastException = args.Outcome.Exception ?? new InvalidOperationException("Circuit opened without exception")
                    });
                    return ValueTask.CompletedTask;
                },
                OnClosed = args =>
                {
                    _events.RaiseCircuitBreakerClosed(new CircuitBreakerClosedEventArgs
                    {
                        ProviderType = "Qdrant",
                        ConnectionName = "Qdrant"
                    });
                    return ValueTask.CompletedTask;
                }
            });
        }

        // Retry
        builder.AddRetry(new RetryStrategyOptions
        {
            MaxRetryAttempts = _options.Retry.MaxRetries,
            Delay = TimeSpan.FromMilliseconds(_options.Retry.BaseDelayMs),
            MaxDelay = TimeSpan.FromMilliseconds(_options.Retry.MaxDelayMs),
            BackoffType = MapBackoffType(_options.Retry.Strategy),
            UseJitter = _options.Retry.UseJitter,
            ShouldHandle = args => ValueTask.FromResult(
                IsRetryable(args.Outcome.Exception)),
            OnRetry = args =>
            {
                // Runs for each failed attempt that the retry layer is about to retry, before its
                // delay.
                var exception = args.Outcome.Exception;
                // Reported numbers are AttemptNumber plus one; with MaxRetries 3, AttemptNumber 0
                // and 1 give willRetry true and AttemptNumber 2 gives false.
                var willRetry = args.AttemptNumber + 1 < _options.Retry.MaxRetries;

                // Raise retry event
                _events.RaiseRetryAttempt(new RetryAttemptEventArgs
                {
                    ProviderType = "Qdrant",
                    ConnectionName = "Qdrant",
                    AttemptNumber = args.AttemptNumber + 1,
                    MaxAttempts = _options.Retry.MaxRetries,
                    BackoffDelay = args.RetryDelay,
                    Exception = exception,
                    Strategy = _options.Retry.Strategy
                });

                // Raise query execution failed event
                _events.RaiseQueryExecutionFailed(new QueryExecutionFailedEventArgs
                {
                    ProviderType = "Qdrant",
                    ConnectionName = "Qdrant",
                    OperationType = "VectorOperation",
                    Exception = exception,
                    RetryCount = args.AttemptNumber + 1,
                    MaxRetries = _options.Retry.MaxRetries,
                    WillRetry = willRetry,
                    NextRetryDelay = willRetry ? args.RetryDelay : null
                });

                // Raise connection pool exhausted event if resources are exhausted
                if (exception is Grpc.Core.RpcException rpcEx && 
                    rpcEx.StatusCode == Grpc.Core.StatusCode.ResourceExhausted)
                {
                    // ResourceExhausted is also reported as pool exhaustion, using the upcoming
                    // retry delay as WaitTime and the gRPC status and message as metadata.
                    _events.RaiseConnectionPoolExhausted(new ConnectionPoolExhaustedEventArgs
                    {
                        ProviderType = "Qdrant",
                        ConnectionName = "Qdrant",
                        WaitTime = args.RetryDelay,
                        Metadata = new Dictionary<string, object>
                        {
                            ["GrpcStatusCode"] = rpcEx.StatusCode.ToString(),
                            ["GrpcMessage"] = rpcEx.Message
                        }
                    });
                }

                return ValueTask.CompletedTask;
            }
        });

        // Timeout
        builder.AddTimeout(new Polly.Timeout.TimeoutStrategyOptions
        {
            Timeout = TimeSpan.FromMilliseconds(_options.Timeout.TimeoutMs)
        });

        // Timeout, added last, is innermost, so TimeoutMs limits each attempt separately; its
        // TimeoutRejectedException reaches the retry layer, which retries it, so a whole call can
        // take longer than TimeoutMs.
        return builder.Build();
    }

    private static DelayBackoffType MapBackoffType(BackoffStrategy strategy)
    {
        // ExponentialWithJitter and any unlisted value map to Exponential; jitter comes only from
        // the separate UseJitter flag.
        return strategy switch
        {
            BackoffStrategy.Linear => DelayBackoffType.Linear,
            BackoffStrategy.Constant => DelayBackoffType.Constant,
            BackoffStrategy.Exponential => DelayBackoffType.Exponential,
            BackoffStrategy.ExponentialWithJitter => DelayBackoffType.Exponential,
            _ => DelayBackoffType.Exponential
        };
    }

    private bool IsRetryable(Exception ex)
    {
        // gRPC exceptions
        if (ex is Grpc.Core.RpcException rpcEx)
        {
            // Unavailable and ResourceExhausted are retried only when their option flags are set;
            // DeadlineExceeded and Internal are always retried, and other status codes are not.
            return rpcEx.StatusCode switch
            {
                Grpc.Core.StatusCode.Unavailable => _options.RetryOnUnavailable,
                Grpc.Core.StatusCode.DeadlineExceeded => true,
                Grpc.Core.StatusCode.ResourceExhausted => _options.RetryOnResourceExhausted,
                Grpc.Core.StatusCode.Internal => true,
                _ => false
            };
        }

        // Timeout
        if (ex is TimeoutException or Polly.Timeout.TimeoutRejectedException)
            return true;

        // Any other exception, including cancellation by the caller, fails the call at once
        // without retry.
        return false;
    }

    private static bool IsCircuitBreakerFailure(Exception ex)
    {
        // Only count connection failures towards circuit breaker
        if (ex is Grpc.Core.RpcException rpcEx)
        {
            // Only Unavailable counts toward opening the breaker; timeouts and other status codes
            // still fail the call but do not count.
            return rpcEx.StatusCode == Grpc.Core.StatusCode.Unavailable;
        }

        return false;
    }

    /// <summary>
    /// Executes an operation with resilience policies applied.
    /// </summary>
    public async Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default)
    {
        // The operation receives the pipeline's token, which the timeout layer cancels, so it must
        // observe ct for a timeout to stop it.
        return await _pipeline.ExecuteAsync(
            async ct => await operation(ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Executes an operation without a result with resilience policies applied.
    /// </summary>
    public async Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default)
    {
        // Wraps the void operation as one returning true, so both overloads share the generic path
        // and the same pipeline.
        await ExecuteAsync(
            async ct =>
            {
                await operation(ct).ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }
}
