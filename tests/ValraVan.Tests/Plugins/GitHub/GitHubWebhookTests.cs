/*
 * Checks how GitHub webhook deliveries become inbox records. One test runs the full
 * GitHubWebhookHandler over a recording aggregate store and asserts which store calls it makes.
 * The others call GitHubWebhookTranslator directly through Translate and inspect the aggregate
 * key, head and child it returns. Each payload wraps the shared Repository fragment in braces and
 * adds fields for its event.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.GitHub.Webhooks;
using ValraVan.Webhook.Contracts;

namespace ValraVan.Tests.Plugins.GitHub;

public class GitHubWebhookTests
{
    /// <summary>
    /// A JSON fragment without its own braces, so each payload splices it in as members of the root
    /// object. Its full_name is the repository part of every expected key and id below.
    /// </summary>
    private const string Repository = "\"repository\":{\"full_name\":\"acme/web\",\"html_url\":\"https://gh/acme/web\"},\"sender\":{\"login\":\"ann\"}";

    /// <summary>
    /// Parses the payload and translates it with delivery id d1. The parsed document is disposed on
    /// return, so the activity must carry its own data; the release test reads Head.ContentJson
    /// after this returns.
    /// </summary>
    private static GitHubWebhookActivity? Translate(string eventType, string json)
    {
        using var doc = JsonDocument.Parse(json);
        return GitHubWebhookTranslator.Translate(eventType, doc.RootElement, "d1");
    }

    [Fact]
    public async Task A_merged_pull_request_is_attached_to_its_repository_aggregate()
    {
        // Going by the assertions, calls.Calls lists each store call in call order, with its
        // method name and arguments.
        var (store, calls) = CallRecorder.Create<IInboxAggregateStore>();
        // The raw literal begins with a space and a comma, which continues the object after the
        // Repository fragment. The action is closed with merged set to true, and the child is
        // expected to be typed as a merged pull request.
        var payload = "{" + Repository + """ ,"action":"closed","pull_request":{"number":12,"title":"feat: login","merged":true,"head":{"ref":"feature/login"},"base":{"ref":"main"},"labels":[{"name":"enhancement"}]}}""";

        await new GitHubWebhookHandler(store, NullLogger<GitHubWebhookHandler>.Instance).HandleAsync(new WebhookEvent
        {
            WebhookId = "d1", TenantId = "t1", EventType = "pull_request", RawPayload = Encoding.UTF8.GetBytes(payload),
        });

        // Exactly two store calls, in this order: the aggregate is fetched or created first, then
        // the event is attached.
        Assert.Equal(["GetOrCreateAsync", "AttachEventAsync"], calls.Calls.Select(c => c.Method));
        // The first two arguments of the attach call are the tenant id from the event and the
        // repository aggregate key, which is github:repo: followed by full_name.
        Assert.Equal(["t1", "github:repo:acme/web"], calls.Calls[1].Args[..2]);
        var child = Assert.IsType<InboxItemDraft>(calls.Calls[1].Args[2]);
        Assert.Equal("github.pull_request.merged", child.ContentType);
        // The head branch comes from head.ref, the number from the pull request, and the
        // conventional commit text from the title.
        Assert.Equal(("feature/login", 12, "feat: login"), (child.HeadBranch, child.PullRequestNumber, child.ConventionalCommitText));
        Assert.Equal(["enhancement"], child.PullRequestLabels);
        // The correlation id joins the repository and the pull request number with a hash sign.
        Assert.Equal("github:pr:acme/web#12", child.CorrelationId);
    }

    /// <summary>
    /// Each case must finish without throwing and without any store call: a ping that does carry a
    /// repository, a push with no repository, and a body that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("ping", "{\"zen\":\"x\"," + Repository + "}")]
    [InlineData("push", "{\"ref\":\"refs/heads/main\"}")]
    [InlineData("pull_request", "{not json")]
    public async Task Pings_repo_less_and_malformed_deliveries_store_nothing(string eventType, string payload)
    {
        var (store, calls) = CallRecorder.Create<IInboxAggregateStore>();

        await new GitHubWebhookHandler(store, NullLogger<GitHubWebhookHandler>.Instance).HandleAsync(new WebhookEvent
        {
            WebhookId = "d1", TenantId = "t1", EventType = eventType, RawPayload = Encoding.UTF8.GetBytes(payload),
        });

        Assert.Empty(calls.Calls);
    }

    /// <summary>
    /// A push to main expects a null unit of work and a push to a feature branch expects an empty
    /// string. The other assertions hold for both refs.
    /// </summary>
    [Theory]
    [InlineData("refs/heads/main", null)]
    [InlineData("refs/heads/feature/x", "")]
    public void A_push_counts_only_direct_commits_and_joins_the_unit_of_work_on_the_default_branch(string gitRef, string? unitOfWork)
    {
        // There are two commits: a1 has a Merge pull request message and b2 is a plain commit.
        // Only b2 counts as a direct commit, yet the changed paths still take a1's added file:
        // a.cs from a1, b.cs from both (listed once) and c.cs removed in b2.
        var child = Translate("push", "{" + Repository + $$"""
            ,"ref":"{{gitRef}}","after":"b2","forced":false,"commits":[
            {"id":"a1","message":"Merge pull request #3 from acme/x\n\nbody","added":["a.cs"],"modified":["b.cs"]},
            {"id":"b2","message":"fix typo","modified":["b.cs"],"removed":["c.cs"]}]}
            """)!.Child;

        Assert.Equal(1, child.PushCommitCount);
        Assert.Contains("direct-push", child.Tags);
        Assert.Equal(["a.cs", "b.cs", "c.cs"], child.ChangedPaths);
        Assert.Equal(unitOfWork, child.UnitOfWork);
        Assert.False(child.ForcedPush);
    }

    [Fact]
    public void A_comment_on_an_escalation_issue_joins_the_escalated_thread()
    {
        // The issue body ends with a gf-thread marker holding T-42, and the child's correlation id
        // is that marker's value rather than an id built from the issue.
        var activity = Translate("issue_comment", "{" + Repository + """
            ,"action":"created",
            "issue":{"number":9,"body":"Agent gave up\n\nCreated via ValraVan escalation. [gf-thread:T-42]"},
            "comment":{"id":77,"body":"On it","user":{"login":"bob"}}}
            """)!;

        Assert.Equal("github:repo:acme/web", activity.AggregateKey);
        Assert.Equal("T-42", activity.Child.CorrelationId);
        // The source id combines the event type, the repository, issue number 9 and comment id 77.
        Assert.Equal(("github.issue_comment", "issue_comment:acme/web#9:77"), (activity.Child.ContentType, activity.Child.SourceId));
    }

    [Fact]
    public void A_release_gets_its_own_aggregate_headed_by_the_release()
    {
        // A release is keyed by repository and tag, here v1.2, so each release heads its own
        // aggregate instead of joining the repository aggregate.
        var activity = Translate("release", "{" + Repository + """ ,"action":"published","release":{"tag_name":"v1.2","name":"Spring","prerelease":false}}""")!;

        Assert.Equal("github:release:acme/web:v1.2", activity.AggregateKey);
        Assert.Equal("v1.2", activity.Head.ContentJson.RootElement.GetProperty("tag_name").GetString());
        // The head's unit of work is the repository full name, while the child carries the release
        // content type.
        Assert.Equal(("github.release", "acme/web"), (activity.Child.ContentType, activity.Head.UnitOfWork));
    }
}
