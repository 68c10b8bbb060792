/*
 * These tests check how the workers are registered and how each behaves over one pass or a short
 * run. Small nested classes record what a worker calls, and each is handed to PortFake.Of for the
 * interface the worker needs. Run-loop tests start a service, wait a bounded time with Task.Delay,
 * read counters through Volatile or Interlocked because the loop runs on another thread, and check
 * that ExecuteTask is still running after a failure. Single-pass tests call RunOnceAsync directly
 * with a provider and inspect the recorded arguments.
 */
using System.Threading.Channels;
using Dispatch;
using Dispatch.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Heartbeat;
using ValraVan.Application.Heartbeat.Models;
using ValraVan.Application.Pipeline.Workers;
using ValraVan.Hosting;
using ValraVan.Tests.Application;
using ValraVan.Workers;

namespace ValraVan.Tests.Workers;

public class WorkerTests
{
    /// <summary>
    /// Records each published message in order and completes synchronously.
    /// </summary>
    public sealed class Publisher
    {
        public List<object> Fired { get; } = [];
        public ValueTask Fire<T>(T message) { Fired.Add(message!); return ValueTask.CompletedTask; }
    }

    /// <summary>
    /// An unbounded channel lets the test await the first sent message with a timeout instead of
    /// polling a list.
    /// </summary>
    public sealed class Sender
    {
        public Channel<object> Sent { get; } = Channel.CreateUnbounded<object>();
        public Task SendAsync<T>(T message, CancellationToken ct) => Sent.Writer.WriteAsync(message!, ct).AsTask();
    }

    /// <summary>
    /// Answers with the same activity flag whatever window is asked for.
    /// </summary>
    public sealed class Probe(bool active)
    {
        public Task<bool> HasRecentActivityAsync(TimeSpan window, CancellationToken ct) => Task.FromResult(active);
    }

    /// <summary>
    /// Returns the cards it was built with and records each borrowable update in call order.
    /// </summary>
    public sealed class Registry(params AgentCard[] cards)
    {
        public List<(string Id, bool Borrowable, AgentUsageQuota? Quota)> Updates { get; } = [];
        public Task<IReadOnlyList<AgentCard>> GetAllAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<AgentCard>>(cards);
        public Task UpdateBorrowableAsync(string id, bool borrowable, AgentUsageQuota? quota, CancellationToken ct)
        {
            Updates.Add((id, borrowable, quota));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Records each call's time and limit, and always reports 3 resurfaced items.
    /// </summary>
    public sealed class AggregateStore
    {
        public List<(DateTime AsOf, int Max)> Calls { get; } = [];
        public Task<int> ResurfaceDueDeferredAsync(DateTime asOf, int max, CancellationToken ct)
        {
            Calls.Add((asOf, max));
            return Task.FromResult(3);
        }
    }

    [Fact]
    public async Task Workers_register_their_hosted_services_and_the_pulse_publisher_resolves()
    {
        var config = new ConfigurationBuilder().Build();
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IConfiguration>(config)
            .AddSingleton(PortFake.Of<IPublisher>(new Publisher()))
            .AddValraVanWorkers(config);
        // ImplementationType is null for descriptors registered by factory or instance, so those
        // would show up here as null.
        var hosted = services.Where(d => d.ServiceType == typeof(IHostedService)).Select(d => d.ImplementationType).ToList();
        // At least these eight hosted services must be registered; others may be too.
        Assert.Subset(hosted.ToHashSet(), new HashSet<Type?>
        {
            typeof(HeartbeatPulseService), typeof(EmbeddingSubscriptionService), typeof(ExperienceEmbeddingSubscriber),
            typeof(InboxDeferredResurfaceService), typeof(AgentRunnerWorker), typeof(AgentUsagePollingWorker),
            typeof(ExperienceGraphWorker), typeof(ExperienceConfidenceWorker),
        });

        // The host supplies the bus, the agent registry, the webhook signal, the secret store and the database.
        services.AddDispatchInMemoryTransport()
            .AddSingleton(PortFake.Of<IAgentRegistry>(new Registry()))
            .AddSingleton(PortFake.Of<ValraVan.Application.Abstractions.Webhooks.IWebhookRegistrationSignal>(new object()))
            .AddSingleton(PortFake.Of<ValraVan.Configuration.Abstractions.ISecretProvider>(new object()))
            .AddSingleton(PortFake.Of<Microsoft.EntityFrameworkCore.IDbContextFactory<ValraVan.Storage.EfCore.ValraVanDbContext>>(new object()));
        // ValidateScopes makes resolving a scoped service from the root provider throw, so the
        // count check below also proves that every hosted service resolves without doing so.
        await using var sp = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
        Assert.Equal(hosted.Count, sp.GetServices<IHostedService>().Count());
        using var scope = sp.CreateScope();
        // The pulse publisher is resolved from a scope, so scoped dependencies are allowed.
        Assert.IsType<HeartbeatPulsePublisher>(scope.ServiceProvider.GetRequiredService<IHeartbeatPulsePublisher>());
    }

    [Theory]
    [InlineData(true, "true")]
    [InlineData(false, "false")]
    public async Task Pulse_fires_a_silent_system_event_marked_with_recent_activity(bool active, string flag)
    {
        var recorder = new Publisher();
        var publisher = new HeartbeatPulsePublisher(PortFake.Of<IPublisher>(recorder), PortFake.Of<IRecentActivityProbe>(new Probe(active)));
        // A 5-minute window is reported as 300 seconds.
        await publisher.PublishPulseAsync(TimeSpan.FromMinutes(5));

        var evt = Assert.IsType<SystemEvent>(Assert.Single(recorder.Fired));
        // Metadata values are strings: the activity flag as lowercase "true" or "false", and the
        // window in whole seconds.
        Assert.Equal(("heartbeat.pulse", flag, "300"), (evt.EventType, evt.Metadata!["active"], evt.Metadata["activityWindowSeconds"]));
        Assert.Null(evt.EntityKey);
    }

    /// <summary>
    /// Counts how often the effective triage settings are read; the counter is incremented with
    /// Interlocked because the service reads from its own loop.
    /// </summary>
    public sealed class TriageRuntime(HeartbeatTriageOptions options)
    {
        public int Reads;
        public Task<EffectiveTriage> GetAsync(CancellationToken ct)
        {
            Interlocked.Increment(ref Reads);
            return Task.FromResult(new EffectiveTriage(options, false));
        }
    }

    [Fact]
    public async Task Pulse_service_waits_between_ticks_when_the_interval_is_zero()
    {
        // The runtime settings, not the default options passed to the service, supply a zero
        // interval.
        var runtime = new TriageRuntime(new HeartbeatTriageOptions { PulseIntervalSeconds = 0, Enabled = true });
        using var sp = new ServiceCollection().BuildServiceProvider();
        using var service = new HeartbeatPulseService(sp.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new HeartbeatTriageOptions()), NullLogger<HeartbeatPulseService>.Instance,
            PortFake.Of<IHeartbeatTriageRuntime>(runtime));

        await service.StartAsync(default);
        await Task.Delay(200);
        await service.StopAsync(default);

        // One read in 200 ms shows that a zero interval leads to waiting between ticks rather than
        // a tight loop.
        Assert.Equal(1, Volatile.Read(ref runtime.Reads));
    }

    /// <summary>
    /// Every publish fails, counting each attempt.
    /// </summary>
    public sealed class FailingPulse
    {
        public int Calls;
        public Task PublishPulseAsync(TimeSpan window, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromException(new InvalidOperationException("broker down"));
        }
    }

    [Fact]
    public async Task Pulse_service_keeps_running_after_a_pulse_fails()
    {
        var pulse = new FailingPulse();
        // The publisher is registered as scoped, as the service expects to resolve it inside a
        // scope on each tick.
        using var sp = new ServiceCollection().AddScoped(_ => PortFake.Of<IHeartbeatPulsePublisher>(pulse)).BuildServiceProvider();
        using var service = new HeartbeatPulseService(sp.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new HeartbeatTriageOptions { PulseIntervalSeconds = 1 }), NullLogger<HeartbeatPulseService>.Instance);

        await service.StartAsync(default);
        // Waits up to 5 seconds (50 × 100 ms) for the first attempt, then 200 ms more.
        for (var i = 0; i < 50 && Volatile.Read(ref pulse.Calls) == 0; i++) await Task.Delay(100);
        await Task.Delay(200);

        // With a 1-second interval no second attempt is due in 200 ms, and the run task is still
        // alive after the failed first pulse.
        Assert.Equal(1, Volatile.Read(ref pulse.Calls));
        Assert.False(service.ExecuteTask!.IsCompleted);
        await service.StopAsync(default);
    }

    /// <summary>
    /// A hub with no methods, only so the consumer's SignalR connection can succeed.
    /// </summary>
    public sealed class EmptyHub : Microsoft.AspNetCore.SignalR.Hub;

    /// <summary>
    /// One object serves as the HTTP client factory, the webhook catalog and the registration
    /// signal; each client it creates targets the silent listener with a 200 ms timeout.
    /// </summary>
    public sealed class Gateway(int port)
    {
        public int Created;
        public HttpClient CreateClient(string name)
        {
            Interlocked.Increment(ref Created);
            return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromMilliseconds(200) };
        }
        public Task<IReadOnlyList<ValraVan.Webhook.Contracts.WebhookRegistration>> BuildRegistrationsAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<ValraVan.Webhook.Contracts.WebhookRegistration>>([]);
        /// <summary>
        /// Waits until cancelled, so no further registration signal ever arrives.
        /// </summary>
        public Task WaitAsync(CancellationToken ct) => Task.Delay(Timeout.Infinite, ct);
    }

    [Fact]
    public async Task Hub_consumer_keeps_running_when_the_registration_push_times_out()
    {
        var web = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port; app.Urls then holds the bound address after
        // StartAsync.
        web.WebHost.UseUrls("http://127.0.0.1:0");
        web.Services.AddSignalR();
        await using var app = web.Build();
        app.MapHub<EmptyHub>("/hub");
        await app.StartAsync();
        // The gateway accepts the connection and never answers, so the push runs into the client timeout.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var gateway = new Gateway(((System.Net.IPEndPoint)silent.LocalEndpoint).Port);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            [WebhookHubSignalRConsumer.UrlKey] = app.Urls.First() + "/hub", [WebhookHubSignalRConsumer.TokenKey] = "t",
        }).Build();
        // The catalog is registered as scoped, so the consumer must resolve it through a scope.
        using var sp = new ServiceCollection().AddMemoryCache()
            .AddScoped(_ => PortFake.Of<ValraVan.Application.Abstractions.Webhooks.IWebhookCatalogService>(gateway)).BuildServiceProvider();
        var router = new WebhookEventRouter(sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>(),
            PortFake.Of<ValraVan.Application.Abstractions.MultiTenant.IWorkspaceTenant>(new object()), NullLogger<WebhookEventRouter>.Instance);
        using var consumer = new WebhookHubSignalRConsumer(router, config, sp.GetRequiredService<IServiceScopeFactory>(),
            PortFake.Of<IHttpClientFactory>(gateway), PortFake.Of<ValraVan.Application.Abstractions.Webhooks.IWebhookRegistrationSignal>(gateway),
            NullLogger<WebhookHubSignalRConsumer>.Instance);

        await consumer.StartAsync(default);
        // Waits up to 10 seconds for the first client, then 600 ms, well past the 200 ms client
        // timeout.
        for (var i = 0; i < 100 && Volatile.Read(ref gateway.Created) == 0; i++) await Task.Delay(100);
        await Task.Delay(600);

        // One client in that time means the push timed out once without a retry loop, and the
        // consumer is still running.
        Assert.Equal(1, Volatile.Read(ref gateway.Created));
        Assert.False(consumer.ExecuteTask!.IsCompleted);
        await consumer.StopAsync(default);
    }

    [Fact]
    public async Task Usage_polling_opts_out_exhausted_agents_and_restores_them_after_reset()
    {
        // spent has no calls left and is opted out; reset's reset time has passed, so it is
        // restored; waiting's reset is still ahead, and fine and unmetered need no change.
        var registry = new Registry(
            new AgentCard { AgentId = "spent", Borrowable = true, UsageQuota = new AgentUsageQuota { RemainingCalls = 0, ResetAt = DateTime.UtcNow.AddHours(1) } },
            new AgentCard { AgentId = "reset", Borrowable = false, UsageQuota = new AgentUsageQuota { AutoOptedOut = true, ResetAt = DateTime.UtcNow.AddMinutes(-1) } },
            new AgentCard { AgentId = "waiting", Borrowable = false, UsageQuota = new AgentUsageQuota { AutoOptedOut = true, ResetAt = DateTime.UtcNow.AddHours(1) } },
            new AgentCard { AgentId = "fine", UsageQuota = new AgentUsageQuota { RemainingCalls = 5 } },
            new AgentCard { AgentId = "unmetered" });
        using var sp = new ServiceCollection().AddSingleton(PortFake.Of<IAgentRegistry>(registry)).BuildServiceProvider();
        var worker = new AgentUsagePollingWorker(sp.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new AgentUsagePollingOptions()), NullLogger<AgentUsagePollingWorker>.Instance);

        // RunOnceAsync takes the provider directly, so one pass runs without the timer loop.
        await worker.RunOnceAsync(sp, default);

        // Assert.Collection also requires exactly these two updates in this order, so the other
        // three cards must get none.
        Assert.Collection(registry.Updates,
            u => Assert.Equal(("spent", false, true), (u.Id, u.Borrowable, u.Quota!.AutoOptedOut)),
            u => Assert.Equal(("reset", true, false), (u.Id, u.Borrowable, u.Quota!.AutoOptedOut)));
    }

    [Fact]
    public async Task Resurface_pass_hands_the_store_now_and_the_batch_size()
    {
        var store = new AggregateStore();
        using var sp = new ServiceCollection().AddScoped(_ => PortFake.Of<IInboxAggregateStore>(store)).BuildServiceProvider();
        var worker = new InboxDeferredResurfaceService(sp.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new InboxDeferredResurfaceOptions { BatchSize = 7 }), NullLogger<InboxDeferredResurfaceService>.Instance);

        await worker.RunOnceAsync(sp, default);

        var call = Assert.Single(store.Calls);
        // The batch size from the options becomes the maximum per pass.
        Assert.Equal(7, call.Max);
        // The time passed is at most 5 seconds before now and never after it, so the pass uses the
        // current UTC time.
        Assert.InRange(DateTime.UtcNow - call.AsOf, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Embedding_worker_sends_bus_commands_to_the_mediator()
    {
        var sender = new Sender();
        // The in-memory transport provides IEventBus; ISender is scoped, so the worker must
        // resolve it through a scope.
        await using var sp = new ServiceCollection().AddLogging().AddDispatchInMemoryTransport()
            .AddScoped(_ => PortFake.Of<ISender>(sender)).BuildServiceProvider();
        var worker = new EmbeddingSubscriptionService(sp.GetRequiredService<IEventBus>(), sp.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new EmbeddingWorkerOptions()), NullLogger<EmbeddingSubscriptionService>.Instance);
        await worker.StartAsync(default);
        try
        {
            var command = new GenerateEmbeddingCommand { ArtifactId = "a1", Content = "text" };
            // Publishing is repeated every 20 ms, up to 50 times, until something reaches the
            // sender, because the subscription may not be ready right after StartAsync.
            for (var i = 0; i < 50 && sender.Sent.Reader.Count == 0; i++)
            {
                await sp.GetRequiredService<IEventBus>().PublishAsync(command);
                await Task.Delay(20);
            }

            using var cts = new CancellationTokenSource(2000);
            // The same command instance must arrive within 2 seconds; Assert.Same shows the
            // in-memory bus passes the object through unchanged.
            Assert.Same(command, await sender.Sent.Reader.ReadAsync(cts.Token));
        }
        finally
        {
            // The worker is stopped even when the assertion fails, so its subscription does not
            // outlive the test.
            await worker.StopAsync(default);
        }
    }
}
