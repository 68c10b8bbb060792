/*
 * Tests the module host built by AddDispatchModules. It orders modules by their DependsOn types
 * and refuses cycles, missing dependencies and duplicate names when IModuleHost is first resolved.
 * It also honours topology settings and AutoStart, and exposes health checks and an IModuleBus.
 * Probe modules write "start:Name" to the shared log when the host calls their ConfigureServices,
 * and register a StopProbe that writes "stop:Name" when their services stop. The log therefore
 * records the order in which modules start and stop.
 */
using Dispatch;
using Dispatch.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;

namespace ValraVan.Tests.Dispatch.Modules;

public class ModuleHostTests
{
    private sealed record Ping(string Text);

    private readonly List<string> _log = [];

    /// <summary>
    /// When settings are given, the topology-aware registration reads them from the in-memory
    /// configuration; otherwise the plain one is used. Either way the caller adds modules through
    /// the returned builder before the provider is built.
    /// </summary>
    private static ServiceProvider Build(Action<ModuleHostBuilder> add, Dictionary<string, string?>? settings = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = "Test" });
        add(settings is null ? services.AddDispatchModules() : services.AddDispatchModulesWithTopology(configuration));
        services.AddDispatchModulesHealthChecks();
        return services.BuildServiceProvider();
    }

    /// <summary>The hosted service through which the application starts modules: the same object as <see cref="IModuleHost"/>.</summary>
    private static IHostedService Host(IServiceProvider sp)
        => (IHostedService)Assert.Single(sp.GetServices<IHostedService>(), h => ReferenceEquals(h, sp.GetRequiredService<IModuleHost>()));

    [Fact]
    public async Task Host_starts_modules_after_their_dependencies_and_stops_them_in_reverse()
    {
        // Modules are added as C, B, A, yet start as A, B, C because each depends on the one
        // before it.
        await using var sp = Build(b => b.AddModule(new C(_log)).AddModule(new B(_log)).AddModule(new A(_log)));
        var host = sp.GetRequiredService<IModuleHost>();

        await Host(sp).StartAsync(default);
        Assert.Equal(["start:A", "start:B", "start:C"], _log);
        Assert.All(host.GetModuleStates().Values, s => Assert.Equal(ModuleState.Running, s));

        await Host(sp).StopAsync(default);
        // Stopping walks the start order backwards.
        Assert.Equal(["stop:C", "stop:B", "stop:A"], _log[3..]);
        Assert.All(host.GetModuleStates().Values, s => Assert.Equal(ModuleState.Stopped, s));
    }

    [Fact]
    public async Task A_dependency_cycle_is_refused_with_its_path()
    {
        await using var sp = Build(b => b.AddModule(new X(_log)).AddModule(new Y(_log)));

        // The X–Y cycle is found when IModuleHost is resolved, before anything starts.
        var ex = Assert.Throws<ModuleDependencyCycleException>(() => sp.GetRequiredService<IModuleHost>());

        // The path starts and ends at the same module, but which of the two comes first is not
        // fixed, so the first two names are sorted before comparing.
        var path = ex.CyclePath.Split(" → ");
        Assert.Equal(3, path.Length);
        Assert.Equal(path[0], path[2]);
        Assert.Equal(["X", "Y"], path[..2].Order());
    }

    [Theory]
    [InlineData("missing dependency", "no module of that type")]
    [InlineData("duplicate name", "already registered")]
    public async Task An_unsound_module_set_is_refused(string fault, string reason)
    {
        await using var sp = Build(b =>
        {
            // On its own, B names A as a dependency that is not registered; with two A modules,
            // the second A reuses a name already taken.
            b.AddModule(new B(_log));
            if (fault == "duplicate name") b.AddModule(new A(_log)).AddModule(new A(_log));
        });

        var ex = Assert.Throws<InvalidOperationException>(() => sp.GetRequiredService<IModuleHost>());
        Assert.Contains(reason, ex.Message);
    }

    [Fact]
    public async Task Disabled_topology_skips_the_module_and_its_dependents_and_health_follows()
    {
        // Setting A's topology to "disabled" skips A and also B, which depends on it. Y is not
        // auto-started. X is built without its Y dependency, so the set has no cycle and only X
        // starts.
        await using var sp = Build(
            b => b.AddModule(new A(_log)).AddModule(new B(_log)).AddModule(new X(_log, dependsOnY: false))
                  .AddModule(new Y(_log), o => o.AutoStart = false),
            new() { ["Modules:A:Topology"] = "disabled" });
        var host = sp.GetRequiredService<IModuleHost>();

        await Host(sp).StartAsync(default);

        Assert.Equal(["start:X"], _log);
        Assert.Equal(ModuleState.Registered, host.GetModuleState("A"));
        Assert.Equal(ModuleState.Registered, host.GetModuleState("B"));
        Assert.Equal(ModuleState.Registered, host.GetModuleState("Y"));
        // Health entries are named "module:" plus the module name. The disabled A reports Healthy,
        // the running X reports Healthy, and Y, left unstarted by AutoStart, reports Unhealthy.
        var report = await sp.GetRequiredService<HealthCheckService>().CheckHealthAsync();
        Assert.Equal(HealthStatus.Healthy, report.Entries["module:A"].Status);
        Assert.Equal(HealthStatus.Healthy, report.Entries["module:X"].Status);
        Assert.Equal(HealthStatus.Unhealthy, report.Entries["module:Y"].Status);
        await Host(sp).StopAsync(default);
    }

    [Fact]
    public async Task Bus_carries_send_and_request_to_the_module_and_refuses_a_stopped_one()
    {
        var sent = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var sp = Build(b => b.AddModule(new Service(_log, sent)).AddModule(new A(_log)));
        var bus = sp.GetRequiredService<IModuleBus>();
        var host = sp.GetRequiredService<IModuleHost>();
        await Host(sp).StartAsync(default);

        // The bus routes by module name to that module's own IRequester, which answers with the
        // text length: 4 for "abcd".
        Assert.Equal(4, await bus.RequestAsync<Ping, int>("Service", new Ping("abcd")));
        await bus.SendAsync("Service", new Ping("hello"));
        Assert.Equal("hello", await sent.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A request to a module that registered no IRequester is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bus.RequestAsync<Ping, int>("A", new Ping("x")));

        // A stopped module refuses requests until StartModuleAsync runs it again.
        await host.StopModuleAsync("Service");
        await Assert.ThrowsAsync<InvalidOperationException>(() => bus.RequestAsync<Ping, int>("Service", new Ping("x")));
        await host.StartModuleAsync("Service");
        Assert.Equal(2, await bus.RequestAsync<Ping, int>("Service", new Ping("ab")));
        await Host(sp).StopAsync(default);
    }

    [Fact]
    public async Task Publish_reaches_subscribers_of_the_exact_type_until_they_unsubscribe()
    {
        // Only the bus is used here; no module is registered.
        await using var sp = Build(_ => { });
        var bus = sp.GetRequiredService<IModuleBus>();
        var first = bus.Subscribe<Ping>("A", (m, _) => Record("A:" + m.Text));
        using var second = bus.Subscribe<Ping>("B", (m, _) => Record("B:" + m.Text));
        // Subscribing to object does not catch Ping, because delivery goes by the exact message
        // type, so "C" never appears.
        using var baseType = bus.Subscribe<object>("C", (m, _) => Record("C"));

        await bus.PublishAsync(new Ping("1"));
        first.Dispose();
        await bus.PublishAsync(new Ping("2"));

        // The log is sorted because the order across subscribers is not part of what is checked.
        Assert.Equal(["A:1", "B:1", "B:2"], _log.Order());
    }

    private Task Record(string entry)
    {
        // Subscriber callbacks may run concurrently, so the log is locked while appending.
        lock (_log) _log.Add(entry);
        return Task.CompletedTask;
    }

    private abstract class Probe(List<string> log, params Type[] dependsOn) : IModule
    {
        /// <summary>
        /// The name is the runtime class name, so modules are addressed as "A", "Service" and so
        /// on.
        /// </summary>
        public string Name => GetType().Name;

        public IEnumerable<Type> DependsOn => dependsOn;

        public virtual void ConfigureServices(IServiceCollection services, ModuleContext context)
        {
            log.Add("start:" + Name);
            services.AddSingleton<IHostedService>(new StopProbe(() => log.Add("stop:" + Name)));
        }
    }

    private sealed class StopProbe(Action onStop) : IHostedService
    {
        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) { onStop(); return Task.CompletedTask; }
    }

    private sealed class A(List<string> log) : Probe(log);
    private sealed class B(List<string> log) : Probe(log, typeof(A));
    private sealed class C(List<string> log) : Probe(log, typeof(B));
    /// <summary>
    /// X depends on Y unless told not to, which the topology test uses to avoid the X–Y cycle.
    /// </summary>
    private sealed class X(List<string> log, bool dependsOnY = true) : Probe(log, dependsOnY ? [typeof(Y)] : []);
    private sealed class Y(List<string> log) : Probe(log, typeof(X));

    /// <summary>A module whose own services answer requests with the text length and take sends.</summary>
    private sealed class Service(List<string> log, TaskCompletionSource<string> sent) : Probe(log)
    {
        public override void ConfigureServices(IServiceCollection services, ModuleContext context)
        {
            // The base call keeps the start and stop log entries. One Handlers object then serves
            // as both the module's IRequester and its ISender.
            base.ConfigureServices(services, context);
            var handlers = new Handlers(sent);
            services.AddSingleton<IRequester>(handlers);
            services.AddSingleton<ISender>(handlers);
        }

        private sealed class Handlers(TaskCompletionSource<string> sent) : IRequester, ISender
        {
            public Task<TResponse> RequestAsync<TMessage, TResponse>(TMessage message, CancellationToken ct = default) where TMessage : class
                => Task.FromResult((TResponse)(object)((Ping)(object)message).Text.Length);

            public Task SendAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class
            {
                sent.TrySetResult(((Ping)(object)message).Text);
                return Task.CompletedTask;
            }
        }
    }
}
