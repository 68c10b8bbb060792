/*
 * Tests RedisAgentRegistry against the Redis in RedisTestDb, using fresh ids for every agent, user
 * and workstation, and each test unregisters its agent at the end. The first test re-registers an
 * agent on another workstation after unregistering it. The second wraps the connection in a
 * DispatchProxy so that a busy update lands between a heartbeat's read of the agent's card and its
 * write.
 */
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;
using ValraVan.Infrastructure.Stores;
using StackExchange.Redis;

namespace ValraVan.Tests.Infrastructure.Stores;

public class RedisAgentRegistryTests
{
    [Fact]
    public async Task An_agent_registered_again_elsewhere_after_unregister_leaves_its_old_workstation()
    {
        var registry = new RedisAgentRegistry(RedisTestDb.Redis, Options.Create(new AgentRegistryOptions()),
            NullLogger<RedisAgentRegistry>.Instance);
        var (id, user) = (RedisTestDb.NewId("agent"), RedisTestDb.NewId("user"));
        var (oldWs, newWs) = (RedisTestDb.NewId("ws"), RedisTestDb.NewId("ws"));

        await registry.RegisterAsync(new AgentRegistration { UserId = user, Name = "coder", Uid = id, WorkstationName = oldWs }, default);
        await registry.UnregisterAsync(id, user, default);
        await registry.RegisterAsync(new AgentRegistration { UserId = user, Name = "coder", Uid = id, WorkstationName = newWs }, default);

        // The old workstation's index no longer lists the agent, and only the new one does.
        Assert.Empty(await registry.GetByWorkstationAsync(oldWs, default));
        Assert.Equal(id, Assert.Single(await registry.GetByWorkstationAsync(newWs, default)).AgentId);
        await registry.UnregisterAsync(id, user, default);
    }

    /// <summary>Hands out the real database and runs an action once, right after the first string read.</summary>
    public class AfterFirstRead : DispatchProxy
    {
        private object _inner = null!;
        private Func<Task>? _action;

        /// <summary>
        /// DispatchProxy.Create builds a proxy implementing T, and its two fields are then set
        /// through a cast to this class.
        /// </summary>
        public static T Wrap<T>(T inner, Func<Task> action) where T : class
        {
            var proxy = Create<T, AfterFirstRead>();
            (((AfterFirstRead)(object)proxy)._inner, ((AfterFirstRead)(object)proxy)._action) = (inner, action);
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Every call is forwarded to the wrapped object first.
            var result = method!.Invoke(_inner, args);
            // While the action is still pending, any IDatabase that comes back, such as from
            // GetDatabase, is wrapped as well, so reads through it are intercepted.
            if (result is IDatabase db && _action is { } action) return Wrap(db, action);
            // Only the first StringGetAsync keyed by a RedisKey takes the action. The Exchange
            // makes sure it runs once.
            if (method.Name == nameof(IDatabase.StringGetAsync) && args![0] is RedisKey && Interlocked.Exchange(ref _action, null) is { } run)
                return Then((Task<RedisValue>)result!, run);
            return result;
        }

        /// <summary>
        /// Awaits the real read, then the injected action, and returns the value only after that.
        /// The caller therefore resumes after the interleaved write has landed.
        /// </summary>
        private static async Task<RedisValue> Then(Task<RedisValue> read, Func<Task> run)
        {
            var value = await read;
            await run();
            return value;
        }
    }

    [Fact]
    public async Task A_heartbeat_that_read_the_card_before_a_busy_update_keeps_that_update()
    {
        var options = Options.Create(new AgentRegistryOptions());
        var registry = new RedisAgentRegistry(RedisTestDb.Redis, options, NullLogger<RedisAgentRegistry>.Instance);
        var (id, user) = (RedisTestDb.NewId("agent"), RedisTestDb.NewId("user"));
        await registry.RegisterAsync(new AgentRegistration { UserId = user, Name = "coder", Uid = id }, default);

        // The busy update lands between the heartbeat's read of the card and its write.
        var heartbeat = new RedisAgentRegistry(AfterFirstRead.Wrap(RedisTestDb.Redis, () => registry.SetBusyAsync(id, "f1", "task-1", default)),
            options, NullLogger<RedisAgentRegistry>.Instance);
        await heartbeat.RecordHeartbeatAsync(id, default);

        // The task set between the heartbeat's read and its write is still on the card afterwards.
        Assert.Equal("task-1", Assert.Single((await registry.GetAsync(id, default))!.CurrentTasks).TaskId);
        await registry.UnregisterAsync(id, user, default);
    }
}
