/*
 * Drives the outbox dispatcher through OutboxTestHost, where publishing only writes a row and each
 * PollAsync runs one ProcessBatchAsync pass. That pass returns how many entries it handled. The
 * tests cover single delivery, the hosted loop and its health report, and the exponential back-off
 * after a failure. They also cover per-gateway progress across retries, and dead-lettering at the
 * retry limit followed by requeue. ExpireBackoff moves RetryAfter into the past, so a retry
 * becomes due without waiting.
 */
using Dispatch.IO;
using Dispatch.IO.Outbox.EfCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;

namespace ValraVan.Tests.Dispatch.Outbox;

public class OutboxDispatcherTests
{
    [Fact]
    public async Task A_published_message_is_stored_then_delivered_once_by_the_dispatcher()
    {
        await using var host = new OutboxTestHost();
        await host.PublishAsync(new Shipped("A-1", 3));

        var stored = host.Single();
        // MaxRetries 5 comes from the host's default retry policy registered for "shipped".
        Assert.Equal(("shipped", EntryStatus.Pending, 5), (stored.MessageType, stored.Status, stored.MaxRetries));
        // Publishing only stores the entry, so no gateway has been called yet.
        Assert.Empty(host.First.Received);

        // One pass picks up the one pending entry and routes it.
        Assert.Equal(1, await host.PollAsync());
        Assert.Equal(new Shipped("A-1", 3), Assert.Single(host.First.Received));
        var sent = host.Single();
        Assert.Equal(EntryStatus.Dispatched, sent.Status);
        Assert.NotNull(sent.DispatchedAt);

        // The entry is now Dispatched, so a second pass finds nothing and nothing is sent again.
        Assert.Equal(0, await host.PollAsync());
        Assert.Single(host.First.Received);
    }

    [Fact]
    public async Task The_hosted_loop_polls_on_start_and_reports_healthy_once_it_has()
    {
        await using var host = new OutboxTestHost();
        await host.PublishAsync(new Shipped("H-1", 1));
        var health = host.Services.GetRequiredService<HealthCheckService>();
        // Before any poll has happened the health check reports Degraded.
        Assert.Equal(HealthStatus.Degraded, (await health.CheckHealthAsync()).Status);

        var dispatcher = host.Services.GetRequiredService<OutboxDispatcherService>();
        // The concrete dispatcher must be the same instance registered as a hosted service, so the
        // LastPollTime read below belongs to the running loop.
        var loop = Assert.Single(host.Services.GetServices<IHostedService>(), s => s == dispatcher);
        await loop.StartAsync(default);
        // Waits at most 100 × 50 ms = 5 s for the loop's first poll.
        for (var i = 0; i < 100 && dispatcher.LastPollTime == default; i++)
            await Task.Delay(50);
        await loop.StopAsync(default);

        Assert.Single(host.First.Received);
        Assert.Equal(HealthStatus.Healthy, (await health.CheckHealthAsync()).Status);
    }

    [Fact]
    public async Task A_failed_delivery_is_retried_once_its_backoff_has_passed()
    {
        await using var host = new OutboxTestHost();
        // The first RouteAsync throws "relay down", and later calls succeed.
        host.First.FailuresLeft = 1;
        await host.PublishAsync(new Shipped("B-2", 1));

        // Captured before polling so RetryAfter can be bounded on both sides.
        var before = DateTimeOffset.UtcNow;
        await host.PollAsync();
        var failed = host.Single();
        Assert.Equal((EntryStatus.Failed, 1, "relay down"), (failed.Status, failed.RetryCount, failed.LastError));
        // First failure backs off 2^1 seconds.
        Assert.InRange(failed.RetryAfter!.Value, before.AddSeconds(2), DateTimeOffset.UtcNow.AddSeconds(2));

        // Not due yet: nothing is picked up.
        Assert.Equal(0, await host.PollAsync());

        host.ExpireBackoff();
        Assert.Equal(1, await host.PollAsync());
        Assert.Equal(EntryStatus.Dispatched, host.Single().Status);
        Assert.Single(host.First.Received);
    }

    [Fact]
    public async Task A_retry_does_not_resend_to_a_gateway_that_already_took_the_message()
    {
        // The route is Second then First; First fails once after Second has taken the message.
        await using var host = new OutboxTestHost(twoGateways: true);
        host.First.FailuresLeft = 1;
        await host.PublishAsync(new Shipped("C-3", 2));

        await host.PollAsync();
        // Second took the message before First threw, yet the entry as a whole is Failed.
        Assert.Equal((1, EntryStatus.Failed), (host.Second.Calls, host.Single().Status));

        host.ExpireBackoff();
        await host.PollAsync();
        // Second still has only one call, so the entry remembers which gateways already took it;
        // only First is retried.
        Assert.Equal((1, 1), (host.Second.Calls, host.First.Received.Count));
        Assert.Equal(EntryStatus.Dispatched, host.Single().Status);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public async Task The_last_allowed_attempt_failing_dead_letters_the_entry(int maxRetries)
    {
        // maxRetries feeds the host's retry policy for "shipped".
        await using var host = new OutboxTestHost(maxRetries);
        // The gateway fails on every attempt.
        host.First.FailuresLeft = int.MaxValue;
        await host.PublishAsync(new Shipped("D-4", 9));

        // With maxRetries 3, each of the three passes fails once, and only the third failure
        // dead-letters the entry. The check at the top confirms it was not dead-lettered early.
        for (var i = 0; i < maxRetries; i++)
        {
            Assert.NotEqual(EntryStatus.DeadLetter, host.Single().Status);
            host.ExpireBackoff();
            await host.PollAsync();
        }

        var entry = host.Single();
        Assert.Equal(EntryStatus.DeadLetter, entry.Status);
        // LastError carries the dead-letter reason ahead of the gateway's message.
        Assert.StartsWith("max-retries: relay down", entry.LastError);

        using var scope = host.Services.CreateScope();
        var deadLetter = Assert.Single(await scope.ServiceProvider.GetRequiredService<IDeadLetterStore>()
            .GetEntriesAsync(10, "max-retries", default));
        // TotalAttempts equals the policy's MaxRetries, and the dead letter points back to the
        // outbox entry's id.
        Assert.Equal((entry.Id, "outbox", maxRetries), (deadLetter.OriginalMessageId, deadLetter.Source, deadLetter.TotalAttempts));
        Assert.Equal(entry.Payload, deadLetter.Payload);

        // A dead-lettered entry is no longer polled, until it is requeued.
        Assert.Equal(0, await host.PollAsync());
        // Requeue reports true and makes the entry pollable again.
        Assert.True(await scope.ServiceProvider.GetRequiredService<IOutboxStore>().RequeueAsync(entry.Id, default));
        // The gateway now succeeds, so the requeued entry is dispatched on the next pass.
        host.First.FailuresLeft = 0;
        Assert.Equal(1, await host.PollAsync());
        Assert.Equal(EntryStatus.Dispatched, host.Single().Status);
    }
}
