/*
 * Defines the command objects that the dispatch layer routes to the "github" plugin, keyed by
 * PluginName and OperationName. Inputs are required or defaulted init-only properties, fixed once
 * the command is built. Where a command has a Response, it is null until code inside this assembly
 * fills it through the internal setter after the operation runs. The two read commands carry an
 * Action attribute that binds them as views. The state and upsert commands carry none.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GitHub.Commands;

[Action(ActionBinding.View, ActionIntent.Read,
    Title = "Read Repo File Contents",
    Operations = ["repo:contents"])]
public sealed class GitHubRepoContentsCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "repo_contents";
    public required string Repo { get; init; }
    public required string Path { get; init; }
    public string? Ref { get; init; }
    public required ScopeContext Context { get; init; }

    public JsonDocument? Response { get; internal set; }
}

[Action(ActionBinding.View, ActionIntent.Read,
    Title = "Search Issues / PRs",
    Operations = ["code:search"])]
public sealed class GitHubSearchCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "query";
    public required string Query { get; init; }
    /// <summary>
    /// Defaults apply when the caller omits them, giving a search over "issues" with page 1 of 30
    /// results.
    /// </summary>
    public string Type { get; init; } = "issues";
    public int PerPage { get; init; } = 30;
    public int Page { get; init; } = 1;
    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Null until handled. It is then set to the collection result of the search.
    /// </summary>
    public GitHubCollectionResponse? Response { get; internal set; }
}

/// <summary>
/// There is no Response property here, which fits the issue client's state methods: they return
/// only a Task and signal failure by throwing.
/// </summary>
public sealed class GitHubSetIssueStateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "setIssueState";
    public required string Repo { get; init; }
    public required int Number { get; init; }
    public required string State { get; init; }
    public required ScopeContext Context { get; init; }
}

public sealed class GitHubSetPullRequestStateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "setPullRequestState";
    public required string Repo { get; init; }
    public required int Number { get; init; }
    public required string State { get; init; }
    public required ScopeContext Context { get; init; }
}

public sealed class GitHubUpsertCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "create";
    public required string Resource { get; init; }
    public string? Owner { get; init; }
    public required string Repo { get; init; }
    public required JsonElement Body { get; init; }
    /// <summary>
    /// Not required, so it stays 0 when the caller leaves it out.
    /// </summary>
    public int Number { get; init; }
    public required ScopeContext Context { get; init; }

    /// <summary>
    /// Holds the parsed JSON reply once handled. Because JsonDocument is disposable, whoever reads
    /// it owns its lifetime.
    /// </summary>
    public JsonDocument? Response { get; internal set; }
}
