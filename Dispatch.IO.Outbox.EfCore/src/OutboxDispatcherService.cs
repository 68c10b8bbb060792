using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Background loop that delivers outbox entries: each poll claims due pending entries and failed
/// entries whose back-off has passed, sends each through the gateways its route names, and marks
/// it dispatched, failed (for a later retry) or dead-lettered.
/// </summary>
public sealed class OutboxDispatcherService : BackgroundService
{
    /// <summary>The <see cref="DeadLetterEntry.Source"/> of entries dead-lettered here.</summary>
    public const string DeadLetterSource = "outbox";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly OutboxDispatcherOptions _options;
    private readonly ILogger<OutboxDispatcherService> _logger;
    private readonly string? _moduleKey;
    private long _lastPollTicks;

    /// <summary>
    /// Creates the dispatcher; with <paramref name="moduleKey"/> it uses the <see cref="IOutboxStore"/>
    /// registered under that key.
    /// </summary>
    public OutboxDispatcherService(
        IServiceScopeFactory scopeFactory,
        OutboxDispatcherOptions options,
        ILogger<OutboxDispatcherService> logger,
        string? moduleKey = null)
    {
        ArgumentNullException.ThrowIfNull(scopeFactory);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
        _moduleKey = moduleKey;
    }

    /// <summary>When the last poll finished; <c>default</c> before the first.</summary>
    public DateTimeOffset LastPollTime
    {
        get
        {
            var ticks = Volatile.Read(ref _lastPollTicks);
            return ticks == 0 ? default : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(_options.PollInterval);
        try
        {
            do
            {
                try
                {
                    await ProcessBatchAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failed poll (database down, bad route) is retried at the next tick.
                    _logger.LogError(ex, "Outbox poll failed{Module}.", ModuleSuffix);
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Runs one poll: claims up to <see cref="OutboxDispatcherOptions.BatchSize"/> entries and
    /// delivers them in order. Returns how many entries were handled.
    /// </summary>
    public async Task<int> ProcessBatchAsync(CancellationToken ct)
    {
        var scope = _scopeFactory.CreateAsyncScope();
        await using (scope.ConfigureAwait(false))
        {
            var sp = scope.ServiceProvider;
            var store = _moduleKey is null
                ? sp.GetRequiredService<IOutboxStore>()
                : sp.GetRequiredKeyedService<IOutboxStore>(_moduleKey);

            var entries = new List<OutboxEntry>(
                await store.ClaimBatchAsync(_options.BatchSize, _options.LockDuration, ct).ConfigureAwait(false));
            if (entries.Count < _options.BatchSize)
            {
                // The per-entry MaxRetries decides below, so no store-wide bound is passed here.
                entries.AddRange(await store
                    .GetRetryableAsync(int.MaxValue, _options.BatchSize - entries.Count, ct)
                    .ConfigureAwait(false));
            }

            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                await DispatchAsync(sp, store, entry, ct).ConfigureAwait(false);
            }

            Volatile.Write(ref _lastPollTicks, DateTimeOffset.UtcNow.UtcTicks);
            return entries.Count;
        }
    }

    private async Task DispatchAsync(IServiceProvider sp, IOutboxStore store, OutboxEntry entry, CancellationToken ct)
    {
        var policy = _options.RetryPolicyFor(entry.MessageType);
        var maxAttempts = entry.MaxRetries > 0 ? entry.MaxRetries : policy.MaxRetries;
        var maxAge = entry.MaxAge ?? policy.MaxAge;

        if (maxAge is { } age && entry.CreatedAt + age < DateTimeOffset.UtcNow)
        {
            await DeadLetterAsync(sp, store, entry, "max-age", entry.LastError ?? $"Undelivered after {age}.", entry.RetryCount, ct).ConfigureAwait(false);
            return;
        }

        if (entry.RetryCount >= maxAttempts)
        {
            await DeadLetterAsync(sp, store, entry, "max-retries", entry.LastError ?? "Retries exhausted.", entry.RetryCount, ct).ConfigureAwait(false);
            return;
        }

        var routes = sp.GetRequiredService<IOutboxRouteResolver>();
        var messageType = sp.GetRequiredService<IMessageTypeRegistry>().Resolve(entry.MessageType);
        if (messageType is null || !routes.IsMessageRegistered(entry.MessageType))
        {
            // No retry can find a type or a route that is not there.
            var reason = messageType is null ? "unknown-type" : "no-route";
            await DeadLetterAsync(sp, store, entry, reason, $"No {reason.Replace('-', ' ')} for '{entry.MessageType}'.", entry.RetryCount, ct).ConfigureAwait(false);
            return;
        }

        try
        {
            var message = sp.GetRequiredService<IMessageSerializer>().Deserialize(entry.Payload, messageType);
            var done = new List<string>(entry.DispatchedGateways);
            foreach (var gatewayType in routes.GetGatewayTypes(entry.MessageType))
            {
                var name = gatewayType.FullName ?? gatewayType.Name;
                // A gateway reached by an earlier attempt is not sent to again.
                if (done.Contains(name, StringComparer.Ordinal))
                    continue;

                var gateway = sp.GetRequiredService(gatewayType);
                await GatewayRouteHelper.RouteAsync(gateway, message, messageType, ct).ConfigureAwait(false);
                done.Add(name);
                await store.UpdateDispatchedGatewaysAsync(entry.Id, done.ToArray(), entry.LockedUntil, ct).ConfigureAwait(false);
            }

            await store.MarkDispatchedAsync(entry.Id, entry.LockedUntil, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var attempts = entry.RetryCount + 1;
            if (attempts >= maxAttempts)
            {
                await DeadLetterAsync(sp, store, entry, "max-retries", ex.Message, attempts, ct).ConfigureAwait(false);
                return;
            }

            _logger.LogWarning(ex, "Outbox entry {EntryId} ({MessageType}) failed attempt {Attempt} of {MaxAttempts}{Module}.",
                entry.Id, entry.MessageType, attempts, maxAttempts, ModuleSuffix);
            await store.MarkFailedAsync(entry.Id, ex.Message, entry.LockedUntil, ct).ConfigureAwait(false);
        }
    }

    private async Task DeadLetterAsync(
        IServiceProvider sp, IOutboxStore store, OutboxEntry entry, string reason, string error, int attempts, CancellationToken ct)
    {
        _logger.LogError("Outbox entry {EntryId} ({MessageType}) dead-lettered ({Reason}) after {Attempts} attempt(s){Module}: {Error}",
            entry.Id, entry.MessageType, reason, attempts, ModuleSuffix, error);
        await store.DeadLetterAsync(entry.Id, $"{reason}: {error}", entry.LockedUntil, ct).ConfigureAwait(false);

        // The dead-letter store is optional; without it the outbox row alone records the outcome.
        if (sp.GetService<IDeadLetterStore>() is { } deadLetters)
        {
            await deadLetters.AddAsync(new DeadLetterEntry
            {
                OriginalMessageId = entry.Id,
                MessageType = entry.MessageType,
                Payload = entry.Payload,
                Source = DeadLetterSource,
                Reason = reason,
                TotalAttempts = attempts,
                LastError = error,
            }, ct).ConfigureAwait(false);
        }
    }

    private string ModuleSuffix => _moduleKey is null ? string.Empty : $" [module {_moduleKey}]";
}
