/*
 * Compiles inbox rule conditions into predicates that EF Core runs in Where over three seeded rows
 * on migrated SQLite, and checks which SourceIds each condition selects. A second theory checks
 * that conditions the compiler does not accept throw InboxExpressionException from Compile itself.
 */
using Microsoft.EntityFrameworkCore;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Storage.EfCore.Entities;

namespace ValraVan.Tests.Infrastructure.Inbox;

/// <summary>An inbox rule condition, parsed by the NReco stand-in and run as SQL on SQLite.</summary>
public sealed class InboxExpressionCompilerTests
{
    [Theory]
    [InlineData("""source == "github" && pull_request.state == "open" """, "a")]
    [InlineData("""priority == "HIGH" """, "a,c")]
    [InlineData("""!(source == "github") || title.StartsWith("PR")""", "a,c")]
    [InlineData("""category == null && summary.Contains("disk")""", "c")]
    public async Task Condition_selects_the_matching_rows(string condition, string expected)
    {
        await using var db = await MigratedSqlite.CreateAsync();
        await using var ctx = await db.Factory.CreateDbContextAsync();
        ctx.InboxItems.AddRange(
            Row("a", "github", "high", """{"pull_request":{"state":"open"}}""", "PR 1", "x", "bugs"),
            Row("b", "github", "low", """{"pull_request":{"state":"closed"}}""", "Issue 2", "y", "bugs"),
            Row("c", "mail", "High", "{}", "Alert", "disk full", null));
        await ctx.SaveChangesAsync();

        // Ordering by SourceId gives a fixed order, so the joined ids can be compared with the
        // expected string.
        var titles = await ctx.InboxItems.Where(InboxExpressionCompiler.Compile(condition))
            .Select(e => e.SourceId).OrderBy(t => t).ToListAsync();

        Assert.Equal(expected, string.Join(",", titles));
    }

    /// <summary>
    /// Refused cases: a literal on the left of ==, two fields compared to each other, a ToUpper
    /// call, and an unclosed parenthesis.
    /// </summary>
    [Theory]
    [InlineData("""  "open" == state """)]
    [InlineData("""source == title""")]
    [InlineData("""source.ToUpper() == "X" """)]
    [InlineData("""source == ("x" """)]
    public void Unsupported_or_broken_condition_is_refused(string condition) =>
        Assert.Throws<InboxExpressionException>(() => InboxExpressionCompiler.Compile(condition));

    private static InboxItemEntity Row(string id, string source, string priority, string json, string title, string summary, string? category) => new()
    {
        Id = Guid.NewGuid(), TenantId = "t1", UserId = "u1", Source = source, SourceId = id, Priority = priority,
        ContentJson = json, Title = title, Summary = summary, Category = category,
    };
}
