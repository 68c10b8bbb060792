/*
 * Checks InboxGithubLifecycleBridge against a migrated SQLite database. A user's comment on a
 * GitHub issue thread goes through the bridge, which fires a transition on a recording engine. The
 * test then resolves that transition's effect parameters with the event context, to confirm they
 * target the same issue and carry the comment text.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Api.Services;
using ValraVan.Domain.Inbox;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Plugin.GitHub.Inbox;
using ValraVan.Tests.Infrastructure.Inbox;
using ValraVan.Workflow.Application;

namespace ValraVan.Tests.Api.Services;

public sealed class InboxLifecycleBridgeTests
{
    private sealed class Engine : ILifecycleEnginePort
    {
        public (LifecycleScheme Scheme, string Transition, IReadOnlyDictionary<string, string>? EventContext)? Fired { get; private set; }

        public Task<TransitionResult> FireAsync(LifecycleScheme scheme, EntityRef entity, LifecycleActor actor,
            string transitionName, IReadOnlyDictionary<string, object?> context, IReadOnlyDictionary<string, object?> formInput,
            IReadOnlyDictionary<string, string>? eventContext = null, CancellationToken ct = default)
        {
            Fired = (scheme, transitionName, eventContext);
            return Task.FromResult(TransitionResult.Ok("new", "in_progress"));
        }
    }

    [Fact]
    public async Task A_comment_on_a_github_issue_thread_binds_the_schemes_comment_effect_to_that_issue()
    {
        var engine = new Engine();
        await using var db = await MigratedSqlite.CreateAsync();
        // The provider supplies the recording engine, the database factory and the GitHub key
        // enricher; the bridge reaches them through the scope factory taken from it.
        var services = new ServiceCollection()
            .AddSingleton<ILifecycleEnginePort>(engine)
            .AddSingleton(db.Factory)
            .AddSingleton<IAggregateKeyEnricher, GitHubAggregateKeyEnricher>()
            .BuildServiceProvider();
        var bridge = new InboxGithubLifecycleBridge(null!, services.GetRequiredService<IServiceScopeFactory>(),
            new ConfigurationBuilder().Build(), NullLogger<InboxGithubLifecycleBridge>.Instance);

        // The correlation "github:issue:acme/web#7" names repo acme/web and issue 7, and the Text
        // entry carries the comment body.
        Assert.True(await bridge.HandleAsync(new InboxLifecycleEvent("github:issue:acme/web#7", "github",
            InboxLifecycleAction.Commented, InboxLifecycleOrigin.User, 1, DateTime.UtcNow,
            ScopeContext.FromAuthenticated("u1", "t1"), new Dictionary<string, string> { ["Text"] = "Looks good" }), default));

        var (scheme, transition, eventContext) = engine.Fired!.Value;
        // The fired transition is looked up among those leaving "new", and its single effect is
        // the comment operation.
        var comment = scheme.OutgoingFrom("new").Single(t => t.Name == transition).Effects.Single();
        // Resolving the effect's parameter tokens against the event context gives the repo, number
        // and body values asserted below.
        var bound = EventContextTokens.Resolve(comment.Parameters, eventContext!);
        Assert.Equal(("comment", "addComment", "acme/web", "7", "Looks good"),
            (transition, comment.OperationName, bound["repo"], bound["number"], bound["body"]));
    }
}
