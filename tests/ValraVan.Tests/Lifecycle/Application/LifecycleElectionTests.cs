/*
 * Tests how lifecycle candidates are elected. LifecycleCollectiveOpCandidateSource resolves the
 * action's scheme and asks an ILifecycleCandidateSource for that tenant's entities.
 * NRecoPredicateEvaluator then filters them by a predicate over each candidate's fields, including
 * its status. Goal predicates are also checked to give false when they do not parse.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;

namespace ValraVan.Tests.Lifecycle.Application;

public class LifecycleElectionTests
{
    /// <summary>
    /// Three fixed candidates: item 1 is draft shoes, item 2 is active shoes and item 3 is draft
    /// hats. Only item 1 meets both parts of the election predicate.
    /// </summary>
    private sealed class Candidates : ILifecycleCandidateSource
    {
        public Task<IReadOnlyList<ElectionCandidate>> GetCandidatesAsync(LifecycleScheme scheme, string tenantId, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<ElectionCandidate>>(
            [
                new(new EntityRef("item", "item", "1", tenantId), "draft", new Dictionary<string, object> { ["category"] = "shoes" }),
                new(new EntityRef("item", "item", "2", tenantId), "active", new Dictionary<string, object> { ["category"] = "shoes" }),
                new(new EntityRef("item", "item", "3", tenantId), "draft", new Dictionary<string, object> { ["category"] = "hats" }),
            ]);
    }

    private readonly NRecoPredicateEvaluator _evaluator = new(NullLogger<NRecoPredicateEvaluator>.Instance);

    [Fact]
    public async Task Election_predicate_picks_candidates_of_the_action_scheme()
    {
        var source = new LifecycleCollectiveOpCandidateSource(
            new CodeLifecycleSchemeStore([LifecycleActionDriverTests.Scheme()]), new Candidates());

        var candidates = await source.GetCandidatesAsync(new LifecycleActionRef("items", "Activate"), "t1");
        // The predicate reads status alongside category, so Fields must carry each candidate's
        // state under "status". Item 2 fails on status and item 3 fails on category.
        var elected = candidates.Where(c => _evaluator.Evaluate("status == \"draft\" && category == \"shoes\"", c.Fields));

        Assert.Equal(["1"], elected.Select(c => c.Member!.EntityId));
        // An unknown scheme id yields an empty candidate list rather than an error.
        Assert.Empty(await source.GetCandidatesAsync(new LifecycleActionRef("missing", "Activate"), "t1"));
    }

    [Theory]
    [InlineData("amount > 100", true)]
    [InlineData("amount > 500", false)]
    [InlineData("amount >", false)]
    public void Goal_predicates_evaluate_fail_closed(string predicate, bool expected)
        => Assert.Equal(expected, _evaluator.Evaluate(predicate, new Dictionary<string, object> { ["amount"] = 150m }));
}
