/*
 * Tests the Experience aggregate: replaying its events rebuilds the same state, duplicate tags,
 * files and deletes raise no events, and confidence scores must lie between zero and one.
 */
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Events;
using ValraVan.Domain.ValueObjects;

namespace ValraVan.Tests.Domain;

public class ExperienceTests
{
    private static Experience New() =>
        Experience.Create("Bug", "title", "desc", "problem", "solution", "Success", "tester");

    [Fact]
    public void Replaying_the_raised_events_rebuilds_the_same_experience()
    {
        var exp = New();
        // Tags are lowercased and deduplicated, so "Redis" and "redis" collapse and the result is
        // ["redis", "cache"] in first-seen order.
        exp.AddTags("Redis", "redis", "Cache");
        exp.RecordFeedback(isPositive: true);
        exp.MarkAsRecalled();
        exp.SetAttribution(AgentAttribution.Create("claude-code", "m1"));
        exp.MarkAsEmbedded("pt-1");

        var events = exp.GetUncommittedEvents().ToList();
        var replayed = Experience.FromEvents(exp.Id, events);

        Assert.All(events, e => Assert.IsAssignableFrom<IExperienceLifecycleEvent>(e));
        Assert.Equal(["redis", "cache"], replayed.Tags);
        Assert.Equal(exp.ConfidenceScore, replayed.ConfidenceScore, 9);
        // After one positive feedback and one recall, the score is pinned at 0.56. Original and
        // replay agree to 9 digits.
        Assert.Equal(0.56, replayed.ConfidenceScore, 9);
        Assert.Equal((1, 1), (replayed.UsageCount, replayed.PositiveFeedbackCount));
        // SetAttribution makes CreatedBy the agent and model joined by a space.
        Assert.Equal("claude-code m1", replayed.CreatedBy);
        Assert.True(replayed.IsEmbedded);
    }

    [Fact]
    public void Duplicates_and_repeat_deletes_raise_no_events()
    {
        var exp = New();
        exp.AddTags("a");
        exp.AddRelatedFile("x.cs");
        exp.Delete("me", "obsolete");
        // The count is taken after the first tag, file and delete. Re-adding "A" (the same tag
        // lowercased), the same file and a second delete must leave it unchanged.
        var count = exp.GetUncommittedEvents().Count;

        exp.AddTags("A");
        exp.AddRelatedFile("x.cs");
        exp.Delete("me", "again");

        Assert.Equal(count, exp.GetUncommittedEvents().Count);
        Assert.True(exp.IsDeleted);
    }

    [Theory]
    [InlineData(-0.01)]
    [InlineData(1.01)]
    public void UpdateConfidence_rejects_scores_outside_zero_to_one(double score)
    {
        var exp = New();
        // An out-of-range score throws before anything is raised, so only the creation event
        // remains.
        Assert.Throws<ArgumentException>(() => exp.UpdateConfidence(score));
        Assert.Single(exp.GetUncommittedEvents());
    }
}
