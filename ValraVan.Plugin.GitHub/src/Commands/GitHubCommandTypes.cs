/*
 * Declares command objects that the GitHub resolver builds. Each carries its plugin and operation
 * names, the inputs read from JSON, the caller's ScopeContext and a Response slot. Inputs are
 * init-only, and required marks what an object initializer must set. Response has an internal
 * setter, so only code in this assembly can fill it. Action attributes on most of the types
 * describe a tool binding, a read, write or create intent, the colon-style operation keys covered
 * and, for some, who is notified.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GitHub.Commands;

/// <summary>Returns a single GitHub issue, pull request, or commit by ID.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Read,
    Operations = ["repo:read", "issue:read", "pr:read"],
    Title = "Read Issue / PR / Commit")]
public sealed class GitHubGetByIdCommand : IPluginCommand
{
    public string PluginName => "github";
    /// <summary>
    /// Fixed at read for every alias, so repo_read, issue_read and pr_read all produce a command
    /// reporting read; Resource carries the distinction.
    /// </summary>
    public string OperationName => "read";
    public required string Resource { get; init; }
    public string? Owner { get; init; }
    public required string Repo { get; init; }
    /// <summary>
    /// Stays 0 unless supplied; the resolver demands it only for the issue, pr and pull_request
    /// resources.
    /// </summary>
    public int Number { get; init; }
    /// <summary>
    /// Null unless sha was given; the resolver rejects a commit read without it.
    /// </summary>
    public string? Sha { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// JsonDocument implements IDisposable, and nothing in these types disposes it.
    /// </summary>
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Creates a GitHub issue in a repository.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Write,
    Operations = ["issue:create"],
    Title = "Create Issue",
    Notifies = ["assignees"])]
public sealed class GitHubIssueCreateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "issue_create";
    public string? Owner { get; init; }
    public required string Repo { get; init; }
    public required string Title { get; init; }
    public string Body { get; init; } = "";
    /// <summary>
    /// Null when the labels key is absent; otherwise deserialized from the JSON value by the
    /// resolver.
    /// </summary>
    public string[]? Labels { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Lists issues or pull requests. Supports both repo-scoped queries (Owner + Repo set) and account-level queries (Owner only).</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Read,
    Operations = ["repo:list", "issue:list", "pr:list", "commit:list"],
    Title = "List Issues / PRs")]
public sealed class GitHubListCommand : IPluginCommand
{
    public string PluginName => "github";
    /// <summary>
    /// Reported as list for commit_list, repo_list, issue_list and pr_list alike; Resource says
    /// which kind.
    /// </summary>
    public string OperationName => "list";
    public required string Resource { get; init; }
    /// <summary>
    /// Owner and Repo are set by the resolver only when their keys are present, so either can be
    /// null.
    /// </summary>
    public string? Owner { get; init; }
    public string? Repo { get; init; }
    /// <summary>
    /// These defaults match the resolver's fallbacks of 30, 1 and open.
    /// </summary>
    public int PerPage { get; init; } = 30;
    public int Page { get; init; } = 1;
    public string State { get; init; } = "open";
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Unlike the single-item commands, the list result is a GitHubCollectionResponse rather than a
    /// raw JsonDocument.
    /// </summary>
    public GitHubCollectionResponse? Response { get; internal set; }
}

/// <summary>Adds a comment to a GitHub issue or pull request.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Write,
    Operations = ["issue:comment", "pr:comment"],
    Title = "Comment on Issue / PR",
    Notifies = ["author", "assignees"])]
public sealed class GitHubCommentCommand : IPluginCommand
{
    public string PluginName => "github";
    /// <summary>
    /// Stays issue_comment even when the resolver matched pr_comment.
    /// </summary>
    public string OperationName => "issue_comment";
    public string? Owner { get; init; }
    public required string Repo { get; init; }
    public required int Number { get; init; }
    public required string Body { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Compares commits/refs between repositories.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Read,
    Operations = ["git:compare"],
    Title = "Compare Commits / Refs")]
public sealed class GitHubCompareCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "git_compare";
    public required string Repo { get; init; }
    /// <summary>
    /// Base and Head arrive non-blank, because the resolver's guard checks both before building the
    /// command.
    /// </summary>
    public required string Base { get; init; }
    public required string Head { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Retrieves the tree structure of a repository at a ref.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Read,
    Operations = ["git:tree"],
    Title = "Get Repo File Tree")]

public sealed class GitHubGitTreeCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "git_tree";
    public required string Repo { get; init; }
    /// <summary>
    /// Non-blank by the resolver's guard and passed through as given.
    /// </summary>
    public required string Ref { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Resolves a git ref (branch, tag, PR head, or tag ref) to a SHA.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Read,
    Operations = ["git:ref_get"],
    Title = "Get Git Ref SHA")]
public sealed class GitHubGitRefGetCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "git_ref_get";
    public required string Repo { get; init; }
    public required string Ref { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Creates a GitHub pull request.</summary>
public sealed class GitHubPrCreateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "pr_create";
    public string? Owner { get; init; }
    public required string Repo { get; init; }
    public required string Title { get; init; }
    public required string Head { get; init; }
    public required string Base { get; init; }
    /// <summary>
    /// Defaults to empty; the resolver also substitutes an empty string when body is absent.
    /// </summary>
    public string Body { get; init; } = "";
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Retrieves the files changed in a pull request.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Read,
    Operations = ["pull:files"],
    Title = "List PR Changed Files")]

public sealed class GitHubPullFilesCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "pull_files";
    public required string Repo { get; init; }
    /// <summary>
    /// Filled through TryGetIntFlex, so a numeric string in the payload also lands here as an int.
    /// </summary>
    public required int Number { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Creates a GitHub escalation issue for a non-resolvable agent failure.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Create,
    Operations = ["escalation:create"],
    Title = "Escalate to GitHub Issue",
    Notifies = ["assignee"])]
public sealed class GitHubEscalationCreateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "escalation_create";
    public required string Repo { get; init; }
    /// <summary>
    /// Required only for initializers: the resolver sets an empty string when title is missing or
    /// null, so an empty title is possible.
    /// </summary>
    public required string Title { get; init; }
    public string Body { get; init; } = string.Empty;
    /// <summary>
    /// Empty when threadToken is absent or null.
    /// </summary>
    public string ThreadToken { get; init; } = string.Empty;
    /// <summary>
    /// Null rather than empty when assigneeLogin is missing or blank.
    /// </summary>
    public string? AssigneeLogin { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}

/// <summary>Creates a GitHub release on a repository by publishing a new release tag.</summary>
[Action(
    binding: ActionBinding.Tool,
    intent: ActionIntent.Write,
    Operations = ["release:create"],
    Title = "Create Release")]
public sealed class GitHubReleaseCreateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "release_create";
    public required string Repo { get; init; }
    public required string TagName { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    /// <summary>
    /// True only when prerelease is the JSON literal true; a string "true" leaves it false.
    /// </summary>
    public bool Prerelease { get; init; } = false;
    /// <summary>
    /// Null when targetCommitish is missing or blank.
    /// </summary>
    public string? TargetCommitish { get; init; }
    public required ScopeContext Context { get; init; }
    public JsonDocument? Response { get; internal set; }
}
