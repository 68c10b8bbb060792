/*
 * Tests the Dispatch mediator layer: the telemetry decorator over a registered IMediator, the
 * DynamicHandlerRegistry that serves send and request handlers added at run time, and the
 * SubscriptionRegistry of event handlers. RecordingMediator stands in as the inner mediator and
 * logs each call. DispatchCounts listens to the Dispatch meter and sums the long counters tagged
 * with one message type. Together they let a test check both what reached the inner mediator and
 * what was counted.
 */
using System.Diagnostics.Metrics;
using System.Threading.Channels;
using Dispatch;
using Dispatch.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Dispatch.Core;

public class MediatorTests
{
    private sealed record Ping(string Text);

    [Fact]
    public async Task Telemetry_wraps_the_registered_mediator_and_counts_each_call()
    {
        var services = new ServiceCollection();
        // One scoped RecordingMediator answers all four interfaces, so calls through any of them
        // land in the same Calls list. AddDispatchTelemetry has to come after these registrations.
        services.AddScoped<RecordingMediator>();
        services.AddScoped<IMediator>(sp => sp.GetRequiredService<RecordingMediator>());
        services.AddScoped<ISender>(sp => sp.GetRequiredService<RecordingMediator>());
        services.AddScoped<IRequester>(sp => sp.GetRequiredService<RecordingMediator>());
        services.AddScoped<IPublisher>(sp => sp.GetRequiredService<RecordingMediator>());
        services.AddDispatchTelemetry();
        // The listener starts before any call and counts only measurements tagged with Ping's full
        // type name.
        using var counts = new DispatchCounts(typeof(Ping).FullName!);
        await using var root = services.BuildServiceProvider();
        await using var scope = root.CreateAsyncScope();
        var sp = scope.ServiceProvider;

        await sp.GetRequiredService<ISender>().SendAsync(new Ping("a"));
        await sp.GetRequiredService<IPublisher>().PublishAsync(new Ping("b"));
        var length = await sp.GetRequiredService<IRequester>().RequestAsync<Ping, int>(new Ping("abc"));
        // This failing send goes through IMediator, which is decorated too. It counts toward
        // dispatch.errors but not toward dispatch.sent, which stays at 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sp.GetRequiredService<IMediator>().SendAsync(new Ping("fail")));

        Assert.Equal(3, length);
        Assert.Equal(["send:a", "publish:b", "request:abc", "send:fail"], sp.GetRequiredService<RecordingMediator>().Calls);
        // ISender now resolves to the decorator, while the recorder is still reachable by its own
        // type.
        Assert.IsNotType<RecordingMediator>(sp.GetRequiredService<ISender>());
        Assert.Equal(1, counts["dispatch.sent"]);
        Assert.Equal(1, counts["dispatch.published"]);
        Assert.Equal(1, counts["dispatch.requested"]);
        Assert.Equal(1, counts["dispatch.errors"]);
    }

    [Fact]
    public void Telemetry_without_a_mediator_registration_is_refused()
    {
        // The refusal comes at registration time, on an empty collection.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddDispatchTelemetry());
    }

    [Fact]
    public async Task Dynamic_handlers_take_send_and_request_until_their_registration_is_disposed()
    {
        var registry = new DynamicHandlerRegistry();
        IDynamicDispatcher dispatcher = registry;
        var sent = new List<string>();
        // Each Register call returns a handle whose Dispose removes that handler.
        var send = registry.RegisterSendHandler(new SendHandler(sent));
        var request = registry.RegisterRequestHandler(new LengthHandler(0));

        await dispatcher.SendDynamicAsync(new Ping("x"), default);
        // LengthHandler(0) answers with the text length: 0 + 3.
        Assert.Equal(3, await dispatcher.RequestDynamicAsync<Ping, int>(new Ping("abc"), default));

        send.Dispose();
        request.Dispose();
        Assert.Equal(["x"], sent);
        Assert.False(dispatcher.HasSendHandler(typeof(Ping)));
        // With no handler left, both send and request throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.SendDynamicAsync(new Ping("y"), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.RequestDynamicAsync<Ping, int>(new Ping("y"), default));
    }

    [Fact]
    public async Task A_later_request_handler_replaces_the_earlier_and_survives_its_disposal()
    {
        var registry = new DynamicHandlerRegistry();
        var first = registry.RegisterRequestHandler(new LengthHandler(0));
        // The second registration for the same message and response replaces the first. Its handle
        // is discarded, so it stays registered.
        registry.RegisterRequestHandler(new LengthHandler(100));

        first.Dispose();

        // Disposing the replaced registration leaves the newer handler in place: 100 + 2 = 102.
        Assert.Equal(102, await registry.RequestDynamicAsync<Ping, int>(new Ping("ab"), default));
        // Asking for a string response from a handler that returns int fails with
        // DispatchInvocationException, not the missing-handler InvalidOperationException.
        await Assert.ThrowsAsync<DispatchInvocationException>(() => registry.RequestDynamicAsync<Ping, string>(new Ping("ab"), default));
    }

    [Fact]
    public void Subscribers_come_back_in_order_until_unsubscribed()
    {
        var registry = new SubscriptionRegistry();
        var a = new EventHandler();
        var b = new EventHandler();
        var subA = registry.Subscribe(a);
        using var subB = registry.Subscribe(b);

        // Subscribers come back in the order they subscribed.
        Assert.Equal([a, b], registry.GetSubscribers<Ping>());
        subA.Dispose();
        // A second Dispose of the same subscription is harmless.
        subA.Dispose();
        Assert.Equal([b], registry.GetSubscribers<Ping>());
        // A message type nobody subscribed to yields an empty list, not an error.
        Assert.Empty(registry.GetSubscribers<string>());
    }

    [Fact]
    public void A_collected_handler_is_no_longer_a_subscriber()
    {
        var registry = new SubscriptionRegistry();
        var kept = new EventHandler();
        registry.Subscribe(kept);
        // The dropped handler is subscribed in a separate non-inlined method, so no local in this
        // frame keeps it alive. Because the registry holds handlers weakly, only the kept one
        // remains after collection.
        SubscribeDropped(registry);

        // Collecting, running finalizers and collecting again ensures the handler is gone before
        // the registry is read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        Assert.Equal([kept], registry.GetSubscribers<Ping>());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SubscribeDropped(SubscriptionRegistry registry) => registry.Subscribe(new EventHandler());

    private sealed class SendHandler(List<string> sent) : ISendHandler<Ping>
    {
        public Task HandleAsync(Ping message, CancellationToken ct) { sent.Add(message.Text); return Task.CompletedTask; }
    }

    private sealed class LengthHandler(int offset) : IRequestHandler<Ping, int>
    {
        public Task<int> HandleAsync(Ping message, CancellationToken ct) => Task.FromResult(offset + message.Text.Length);
    }

    private sealed class EventHandler : IEventHandler<Ping>
    {
        public Task HandleAsync(Ping message, CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>Inner mediator standing where the host's generated one goes.</summary>
    private sealed class RecordingMediator : IMediator
    {
        public List<string> Calls { get; } = [];

        public Task SendAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            // The casts assume every message is a Ping, which is all these tests send.
            var text = ((Ping)(object)message).Text;
            Calls.Add("send:" + text);
            // The "fail" text returns a faulted task instead of throwing, so the failure reaches
            // the decorator through the awaited task.
            return text == "fail" ? Task.FromException(new InvalidOperationException()) : Task.CompletedTask;
        }

        public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            Calls.Add("publish:" + ((Ping)(object)message).Text);
            return Task.CompletedTask;
        }

        public Task<TResponse> RequestAsync<TMessage, TResponse>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            var text = ((Ping)(object)message).Text;
            Calls.Add("request:" + text);
            return Task.FromResult((TResponse)(object)text.Length);
        }

        public ValueTask Fire<TMessage>(TMessage message) where TMessage : class => ValueTask.CompletedTask;

        public ChannelReader<TResponse> Scatter<TMessage, TResponse>(TMessage message, CancellationToken ct = default) where TMessage : class
            => Channel.CreateUnbounded<TResponse>().Reader;
    }

    /// <summary>Sums the Dispatch meter's counters for one message type.</summary>
    private sealed class DispatchCounts : IDisposable
    {
        private readonly MeterListener _listener = new();
        private readonly Dictionary<string, long> _counts = [];

        public DispatchCounts(string messageType)
        {
            _listener.InstrumentPublished = (instrument, l) =>
            {
                // Only instruments of the Dispatch meter report to this listener.
                if (instrument.Meter.Name == DispatchDiagnostics.MeterName) l.EnableMeasurementEvents(instrument);
            };
            _listener.SetMeasurementEventCallback<long>((instrument, value, tags, _) =>
            {
                foreach (var tag in tags)
                {
                    // Measurements without a matching dispatch.message_type tag are ignored.
                    if (tag.Key == "dispatch.message_type" && (string?)tag.Value == messageType)
                        lock (_counts) _counts[instrument.Name] = this[instrument.Name] + value;
                }
            });
            _listener.Start();
        }

        /// <summary>
        /// A counter that never fired reads as 0.
        /// </summary>
        public long this[string name] { get { lock (_counts) return _counts.GetValueOrDefault(name); } }

        public void Dispose() => _listener.Dispose();
    }
}
