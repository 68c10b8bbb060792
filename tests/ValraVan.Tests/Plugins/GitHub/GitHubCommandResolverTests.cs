/*
 * Feeds operation names and JSON parameters to GitHubCommandResolver.TryCreate, then checks which
 * command type comes back, if any, and how its fields were bound.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.GitHub.Commands;

namespace ValraVan.Tests.Plugins.GitHub;

public class GitHubCommandResolverTests
{
    /// <summary>
    /// Uses a fresh resolver and an empty ScopeContext on each call.
    /// </summary>
    private static object? Resolve(string operation, string parameters)
        => new GitHubCommandResolver().TryCreate(operation, JsonDocument.Parse(parameters).RootElement, new ScopeContext());

    [Theory]
    [InlineData("git_compare", """{"repo":"acme/web","base":"main","head":" "}""")]
    [InlineData("release_create", """{"repo":"acme/web"}""")]
    [InlineData("addComment", """{"repo":"acme/web","number":"x","body":"hi"}""")]
    [InlineData("wiki_edit", """{}""")]
    public void Incomplete_or_unknown_operations_resolve_to_no_command(string operation, string parameters)
        => Assert.Null(Resolve(operation, parameters));

    [Fact]
    public void Lifecycle_ops_accept_string_numbers_and_labels_given_as_a_json_string()
    {
        // The number arrives as a string and the labels as a string holding a JSON array; both are
        // parsed.
        var labels = Assert.IsType<GitHubAddLabelsCommand>(Resolve("addLabels", """{"repo":"acme/web","number":"42","labels":"[\"triaged\"]"}"""));
        var files = Assert.IsType<GitHubPullFilesCommand>(Resolve("pull_files", """{"repo":"acme/web","number":"7"}"""));

        Assert.Equal(42, labels.Number);
        Assert.Equal(["triaged"], labels.Labels);
        Assert.Equal(7, files.Number);
    }

    [Fact]
    public void Issue_query_without_q_builds_the_search_from_filters()
    {
        // The operation name is mixed case. Without q, the query is built from owner/repo and
        // state, then one quoted label per entry so that labels with spaces survive, then
        // is:issue; limit becomes PerPage.
        var search = Assert.IsType<GitHubSearchCommand>(Resolve("Issue_Query",
            """{"owner":"acme","repo":"web","state":"open","labels":["bug","needs info"],"limit":5}"""));

        Assert.Equal("repo:acme/web state:open label:\"bug\" label:\"needs info\" is:issue", search.Query);
        Assert.Equal(("issues", 5), (search.Type, search.PerPage));
    }

    /// <summary>
    /// Unlike the null cases above, a read that lacks its identifier throws KeyNotFoundException
    /// while binding.
    /// </summary>
    [Theory]
    [InlineData("issue_read", """{"repo":"web"}""")]
    [InlineData("read", """{"resource":"commit","repo":"web"}""")]
    public void Reads_missing_their_identifier_fail_while_binding(string operation, string parameters)
        => Assert.Throws<KeyNotFoundException>(() => Resolve(operation, parameters));
}
