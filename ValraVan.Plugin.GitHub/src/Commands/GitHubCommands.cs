/*
 * Defines four command messages for the "github" plugin, each naming its operation and carrying
 * the target repository, its inputs and a required ScopeContext. Two of them also have a Response
 * property with an internal setter, so only code in this assembly can fill in the result on the
 * message itself.
 */
using System.Text.Json;
using ValraVan.Plugin.GitHub.Clients;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Plugin.GitHub.Commands;

public sealed class GitHubAddLabelsCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "addLabels";
    public required string Repo { get; init; }
    public required int Number { get; init; }
    public required IReadOnlyList<string> Labels { get; init; }
    public required ScopeContext Context { get; init; }
}

public sealed class GitHubAddCommentCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "addComment";
    public required string Repo { get; init; }
    public required int Number { get; init; }
    public required string Text { get; init; }
    public required ScopeContext Context { get; init; }
}

public sealed class GitHubAssignableSearchCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "assignable_search";
    public required string Repo { get; init; }
    public string? Query { get; init; }
    /// <summary>
    /// When the caller does not set PerPage, 30 results per page are requested.
    /// </summary>
    public int PerPage { get; init; } = 30;
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// The null! initializer only silences the nullable warning, so Response reads as null until
    /// something in this assembly assigns it.
    /// </summary>
    public IReadOnlyList<JsonDocument> Response { get; internal set; } = null!;
}

/// <summary>
/// The attribute binds the command as a Create action on a resource under the "branch:create"
/// operation, with "Create Branch" as its display title.
/// </summary>
[Action(
    ActionBinding.Resource,
    ActionIntent.Create,
    Operations = ["branch:create"],
    Title = "Create Branch")]
public sealed class GitHubBranchCreateCommand : IPluginCommand
{
    public string PluginName => "github";
    public string OperationName => "branch_create";
    public required string Repo { get; init; }
    public required string BranchName { get; init; }
    public required string Sha { get; init; }
    public required ScopeContext Context { get; init; }
    /// <summary>
    /// Response is nullable and stays null until it is assigned, with no null! initializer here.
    /// </summary>
    public JsonDocument? Response { get; internal set; }
}
