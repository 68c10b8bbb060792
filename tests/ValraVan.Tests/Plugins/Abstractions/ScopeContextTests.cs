/*
 * Checks which scopes a ScopeContext can reach: Global plus its own user, tenant and project ids,
 * widened by a ScopeExpansion only while the expansion is unexpired. Also checks how acting on
 * behalf of another user sets the effective actor and custody key.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Tests.Plugins.Abstractions;

public class ScopeContextTests
{
    [Fact]
    public void A_context_reaches_its_own_scopes_and_global_but_not_others()
    {
        var ctx = ScopeContext.FromAuthenticated("u1", "t1", "u1@x.io", projectId: "p1");

        // Global accepts any id.
        Assert.True(ctx.CanAccess(Scope.Global, "anything"));
        Assert.True(ctx.CanAccess(Scope.User, "u1"));
        Assert.True(ctx.CanAccess(Scope.Project, "p1"));
        Assert.True(ctx.CanAccess(Scope.Tenant, "t1"));
        Assert.False(ctx.CanAccess(Scope.Tenant, "t2"));
        // With a project id set, the default write scope is Project.
        Assert.Equal(Scope.Project, ctx.GetDefaultWriteScope());
        Assert.Equal("t1", ctx.GetScopeId(Scope.Tenant));
    }

    [Fact]
    public void An_expansion_widens_access_only_until_it_expires()
    {
        var live = new ScopeExpansion { Type = ExpansionType.AllTenants, ExpiresAt = DateTime.UtcNow.AddHours(1) };
        var ctx = new ScopeContext { UserId = "u1", TenantId = "t1", Expansion = live };

        // AllTenants opens other tenants and their projects, but not other users.
        Assert.True(ctx.CanAccess(Scope.Tenant, "t2"));
        Assert.True(ctx.CanAccess(Scope.Project, "p9"));
        Assert.False(ctx.CanAccess(Scope.User, "u2"));

        // Once ExpiresAt is in the past, the same expansion grants nothing extra.
        ctx.Expansion = new ScopeExpansion { Type = ExpansionType.AllTenants, ExpiresAt = DateTime.UtcNow.AddHours(-1) };
        Assert.False(ctx.CanAccess(Scope.Tenant, "t2"));

        // Specific opens only the ids it lists.
        ctx.Expansion = new ScopeExpansion { Type = ExpansionType.Specific, SpecificIds = ["p9"], ExpiresAt = DateTime.UtcNow.AddHours(1) };
        Assert.True(ctx.CanAccess(Scope.Project, "p9"));
        Assert.False(ctx.CanAccess(Scope.Project, "p8"));
    }

    [Fact]
    public void Acting_for_yourself_is_not_on_behalf_of_and_blank_ids_are_refused()
    {
        // The actor equals the user, so this context is not on-behalf-of.
        var self = ScopeContext.OnBehalfOf("u1", null, "t1", actorId: "u1");
        var other = ScopeContext.OnBehalfOf("owner", null, "t1", actorId: "admin");

        Assert.False(self.IsOnBehalfOf);
        Assert.Equal("u1", self.EffectiveActor);
        Assert.True(other.IsOnBehalfOf);
        Assert.Equal("admin", other.EffectiveActor);
        Assert.Equal("owner", other.EffectiveCustodyKey);
        // A blank user id or an empty tenant id throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ScopeContext.FromAuthenticated(" ", "t1"));
        Assert.Throws<ArgumentException>(() => ScopeContext.FromAuthenticated("u1", ""));
    }
}
