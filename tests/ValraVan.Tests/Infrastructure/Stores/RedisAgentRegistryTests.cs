using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;
using ValraVan.Infrastructure.Stores;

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

        Assert.Empty(await registry.GetByWorkstationAsync(oldWs, default));
        Assert.Equal(id, Assert.Single(await registry.GetByWorkstationAsync(newWs, default)).AgentId);
        await registry.UnregisterAsync(id, user, default);
    }
}
