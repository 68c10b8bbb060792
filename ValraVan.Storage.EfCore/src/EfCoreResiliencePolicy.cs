/*
 * Runs database operations through Polly resilience pipelines and reports what happens as storage
 * infrastructure events. The constructor builds two pipelines once, and all calls on the instance
 * share them. The general pipeline can hold a concurrency limiter, a circuit breaker, a retry and
 * a per-attempt timeout, depending on the options. Inside each general attempt, a deadlock that
 * escapes the operation can hand it to a second pipeline that retries only deadlocks. The provider
 * error detector decides which exceptions count as transient, deadlock, contention or pool
 * exhaustion. The non-generic ExecuteAsync is adapted onto the generic one, so both take the same
 * path.
 */
using System.Data.Common;
using Dispatch;
using Dispatch.IO.Inbox.EfCore;
using Dispatch.IO.Outbox.EfCore;
using Microsoft.EntityFrameworkCore;
using Polly;
using Polly.Retry;
using Polly.CircuitBreaker;
using Polly.Timeout;
using System.Threading.RateLimiting;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore
{
    // ---- Resilience policy (Polly integration) ----

    public class EfCoreResiliencePolicy : IResiliencePolicy
    {
        /// <summary>
        /// Built once and shared by every call, so the concurrency limiter permits and the circuit
        /// breaker state are global to this policy instance.
        /// </summary>
        private readonly ResiliencePipeline _pipeline;
        /// <summary>
        /// Used only from the catch filter in ExecuteAsync, after a deadlock has already escaped an
        /// attempt.
        /// </summary>
        private readonly ResiliencePipeline _deadlockPipeline;
        private readonly StorageInfrastructureEvents _events;
        private readonly EfCoreResilienceOptions _options;
        private readonly IProviderErrorDetector _errorDetector;

        // IResiliencePolicy properties ----

        public RetryPolicyOptions Retry => _options.Retry;
        public TimeoutPolicyOptions Timeout => _options.Timeout;
        public CircuitBreakerPolicyOptions CircuitBreaker => _options.CircuitBreaker;
        public BulkheadPolicyOptions Bulkhead => _options.Bulkhead;

        // Constructor

        public EfCoreResiliencePolicy(
            EfCoreResilienceOptions options,
            StorageInfrastructureEvents events,
            IProviderErrorDetector errorDetector)
        {
            // All three dependencies are checked before the builders run, because BuildPipeline
            // and BuildDeadlockPipeline read _options and _errorDetector.
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _errorDetector = errorDetector ?? throw new ArgumentNullException(nameof(errorDetector));
            _pipeline = BuildPipeline();
            _deadlockPipeline = BuildDeadlockPipeline();
        }

        // General transient pipeline

        private ResiliencePipeline BuildPipeline()
        {
            // Captured once and used as both ProviderType and ConnectionName in every event this
            // pipeline raises.
            var providerName = _errorDetector.ProviderName;
            var builder = new ResiliencePipelineBuilder();

            // Bulkhead

            if (_options.Bulkhead.Enabled)
            {
                // Strategies added first run outermost, so the limiter gates the whole retried
                // execution. For example, with MaxConcurrency 10 and MaxQueuedActions 5, a 16th
                // simultaneous call is rejected instead of waiting.
                builder.AddConcurrencyLimiter(new ConcurrencyLimiterOptions
                {
                    PermitLimit = _options.Bulkhead.MaxConcurrency,
                    QueueLimit = _options.Bulkhead.MaxQueuedActions
                });
            }

            // Circuit breaker

            if (_options.CircuitBreaker.Enabled)
            {
                // The circuit opens when at least half the handled outcomes in a 10-second window
                // fail, once MinimumThroughput calls have been seen. Because it sits outside the
                // retry, it only sees the outcome left after all retries have run.
                builder.AddCircuitBreaker(new CircuitBreakerStrategyOptions
                {
                    FailureRatio = 0.5,
                    SamplingDuration = TimeSpan.FromSeconds(10),
                    MinimumThroughput = _options.CircuitBreaker.MinimumThroughput,
                    BreakDuration = TimeSpan.FromMilliseconds(_options.CircuitBreaker.DurationOfBreakMs),
                    ShouldHandle = args =>
                    {
                        // The order of these checks matters. DbUpdateConcurrencyException derives
                        // from DbUpdateException, and a unique violation or contention error may
                        // too, so each must be excluded before the DbUpdateException check. Pool
                        // exhaustion counts as a failure, while results that carry no exception
                        // never do.
                        var ex = args.Outcome.Exception;
                        if (ex is DbUpdateConcurrencyException)
                            return ValueTask.FromResult(false);
                        if (ex is not null && _errorDetector.IsUniqueConstraintViolation(ex))
                            return ValueTask.FromResult(false);
                        if (ex is not null && _errorDetector.IsConnectionPoolExhausted(ex))
                            return ValueTask.FromResult(true);
                        if (ex is not null && _errorDetector.IsContention(ex))
                            return ValueTask.FromResult(false);
                        if (ex is DbUpdateException)
                            return ValueTask.FromResult(true);
                        return ValueTask.FromResult(false);
                    },

                    OnOpened = args =>
                    {
                        // ConsecutiveFailures carries the configured FailureThreshold, not a count
                        // taken from the breaker.
                        _events.RaiseCircuitBreakerOpened(
                            new CircuitBreakerOpenedEventArgs
                            {
                                ProviderType = providerName,
                                ConnectionName = providerName,
                                ConsecutiveFailures = _options.CircuitBreaker.FailureThreshold,
                                BreakDuration = args.BreakDuration,
                                LastException = args.Outcome.Exception,
                            });
                        return ValueTask.CompletedTask;
                    },

                    OnClosed = args =>
                    {
                        _events.RaiseCircuitBreakerClosed(
                            new CircuitBreakerClosedEventArgs
                            {
                                ProviderType = providerName,
                                ConnectionName = providerName,
                            });
                        return ValueTask.CompletedTask;
                    },
                });
            }

            // Retry with per-attempt event emission

            // MaxRetries 0 means no retrying; Polly refuses a retry strategy with no attempts.
            if (_options.Retry.MaxRetries > 0)
            builder.AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = _options.Retry.MaxRetries,

                // Delegate delay calculation to the provider-specific error detector.
                DelayGenerator = args => ValueTask.FromResult<TimeSpan?>(
                    _errorDetector.GetRecommendedRetryDelay(
                        args.Outcome.Exception,
                        retryAttempt: args.AttemptNumber + 1)),

                ShouldHandle = args =>
                {
                    // Concurrency conflicts are rejected before the detector is asked, so
                    // IsTransient can never make them retryable. A successful outcome has a null
                    // exception and is not handled.
                    var ex = args.Outcome.Exception;
                    if (ex is DbUpdateConcurrencyException)
                        return ValueTask.FromResult(false);
                    // A TimeoutException is a transient condition worth retrying.
                    if (ex is TimeoutException)
                        return ValueTask.FromResult(true);
                    if (ex is not null && _errorDetector.IsTransient(ex))
                        return ValueTask.FromResult(true);
                    return ValueTask.FromResult(false);
                },

                OnRetry = args =>
                {
                    var ex = args.Outcome.Exception;
                    // Polly's AttemptNumber is zero-based, and the delay generator above applies
                    // the same plus one.
                    var attemptNumber = args.AttemptNumber + 1; // 1-based for public API
                    // With MaxRetries 3, this is true for attempts 1 and 2 and false for attempt
                    // 3.
                    var willRetry = attemptNumber < _options.Retry.MaxRetries;

                    // Per-attempt telemetry event.
                    _events.RaiseRetryAttempt(new RetryAttemptEventArgs
                    {
                        ProviderType = providerName,
                        ConnectionName = providerName,
                        AttemptNumber = attemptNumber,
                        MaxAttempts = _options.Retry.MaxRetries,
                        BackoffDelay = args.RetryDelay,
                        Exception = ex,
                        Strategy = _options.Retry.Strategy,
                        // Surface provider-specific transient signals for dashboards.
                        Metadata = new Dictionary<string, object>
                        {
                            ["IsDeadlock"] = _errorDetector.IsDeadlock(ex!),
                            ["IsSerializationFailure"] = _errorDetector.IsSerializationFailure(ex!),
                            ["IsPoolExhausted"] = _errorDetector.IsConnectionPoolExhausted(ex!),
                        }
                    });

                    // Error-observability event for database errors as they occur.
                    _events.RaiseQueryExecutionFailed(new QueryExecutionFailedEventArgs
                    {
                        ProviderType = providerName,
                        ConnectionName = providerName,
                        OperationType = "DatabaseOperation",
                        Exception = ex,
                        RetryCount = attemptNumber,
                        MaxRetries = _options.Retry.MaxRetries,
                        WillRetry = willRetry,
                        NextRetryDelay = willRetry ? args.RetryDelay : null
                    });

                    // Pool-specific event when exhaustion is the cause.
                    if (_errorDetector.IsConnectionPoolExhausted(ex!))
                    {
                        // WaitTime reports the delay before the next attempt, not a time measured
                        // against the pool.
                        _events.RaiseConnectionPoolExhausted(new ConnectionPoolExhaustedEventArgs
                        {
                            ProviderType = providerName,
                            ConnectionName = providerName,
                            WaitTime = args.RetryDelay
                        });
                    }

                    return ValueTask.CompletedTask;
                }
            });

            // Timeout

            builder.AddTimeout(new TimeoutStrategyOptions
            {
                Timeout = TimeSpan.FromMilliseconds(_options.Timeout.TimeoutMs),
            });

            // Order of addition is outer to inner: limiter, breaker, retry, then timeout. The
            // timeout therefore applies to each attempt separately, not to the whole retried call.
            return builder.Build();
        }

        // Deadlock retry pipeline
        // Separate from the general BuildPipeline so deadlock-specific events are
        // emitted and the operation is retried with its own backoff settings
        // (EfCoreResilienceOptions.MaxDeadlockRetries and DeadlockRetryDelayMs).

        private ResiliencePipeline BuildDeadlockPipeline()
        {
            var providerName = _errorDetector.ProviderName;

            // Handles only exceptions the detector flags as deadlocks. Linear backoff grows the
            // delay with each attempt, so DeadlockRetryDelayMs 100 waits 100, 200 and then 300 ms.
            return new ResiliencePipelineBuilder()
               .AddRetry(new RetryStrategyOptions
               {
                   MaxRetryAttempts = _options.MaxDeadlockRetries,
                   BackoffType = DelayBackoffType.Linear,
                   Delay = TimeSpan.FromMilliseconds(_options.DeadlockRetryDelayMs),
                   ShouldHandle = args => ValueTask.FromResult(
                       args.Outcome.Exception is not null
                       && _errorDetector.IsDeadlock(args.Outcome.Exception)),
                   OnRetry = args =>
                   {
                       // Unlike the general pipeline's events, ConnectionName is left unset here,
                       // and Strategy reports Constant regardless of the linear backoff.
                       _events.RaiseRetryAttempt(new RetryAttemptEventArgs
                       {
                           ProviderType = providerName,
                           AttemptNumber = args.AttemptNumber + 1,
                           MaxAttempts = _options.MaxDeadlockRetries,
                           BackoffDelay = args.RetryDelay,
                           Exception = args.Outcome.Exception!,
                           Strategy = BackoffStrategy.Constant,
                           Metadata = new Dictionary<string, object>
                           {
                               ["RetryType"] = "Deadlock"
                           }
                       });
                       return ValueTask.CompletedTask;
                   }
               })
               .Build();
        }

        // ExecuteAsync

        public async Task<TResult> ExecuteAsync<TResult>(
            Func<CancellationToken, Task<TResult>> operation,
            CancellationToken cancellationToken = default)
        {
            // A deadlock is intercepted inside the attempt, before the general retry's
            // ShouldHandle sees it. If the deadlock pipeline succeeds, the general pipeline
            // records a success. If it fails, the rethrown exception goes back to the general
            // retry, which may start another attempt that can reach the deadlock pipeline again.
            return await _pipeline.ExecuteAsync(async ct =>
            {
                try
                {
                    // ct is the pipeline's token, not the caller's, so the per-attempt timeout's
                    // cancellation reaches the operation.
                    return await operation(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (_options.EnableDeadlockRetry && _errorDetector.IsDeadlock(ex))
                {
                    // Every deadlock run can be cancelled through ct.
                    try
                    {
                        // The deadlock pipeline calls the operation again at once and then retries
                        // up to MaxDeadlockRetries times. Passing ct keeps all of these runs
                        // within the current general attempt's timeout.
                        var result = await _deadlockPipeline.ExecuteAsync(
                            async innerCt => await operation(innerCt).ConfigureAwait(false),
                            ct).ConfigureAwait(false);
                        return result;
                    }
                    catch (Exception deadlockFailure)
                    {
                        // Deadlock retries exhausted but the error was deadlock-specific.
                        // Emit an event then re-throw so callers can handle it appropriately.
                        _events.RaiseQueryExecutionFailed(new QueryExecutionFailedEventArgs
                        {
                            ProviderType = _errorDetector.ProviderName,
                            OperationType = "DeadlockOperation",
                            Exception = deadlockFailure,
                            RetryCount = _options.MaxDeadlockRetries,
                            MaxRetries = _options.MaxDeadlockRetries,
                            WillRetry = false
                        });
                        // RetryCount reports the configured maximum even when a non-deadlock
                        // exception stopped the deadlock retries early. The bare throw keeps the
                        // original stack trace.
                        throw;
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        public async Task ExecuteAsync(
            Func<CancellationToken, Task> operation,
            CancellationToken cancellationToken = default)
        {
            // Wraps the void operation with a dummy true result, so it passes through the same
            // pipeline, deadlock handling and events as the generic overload.
            await ExecuteAsync(async ct =>
            {
                await operation(ct).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
