/*
 * Turns an operation name and a JSON parameter object into one of the GitHub plugin's command
 * objects, or returns null when nothing matches. TryCreate lowercases the name and derives two
 * default resource names from its prefix. It then picks one switch arm, which reads the parameters
 * into a new command carrying the caller's ScopeContext. The private helpers cover what the arms
 * share: a search query built from structured fields, integers and label arrays accepted in more
 * than one JSON shape, and the single-item read command. Missing required input is handled two
 * ways: guarded arms yield null, while arms that call GetProperty throw KeyNotFoundException.
 */
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GitHub.Commands;

/// <summary>
/// Resolves GitHub plugin command payloads into executable plugin command instances.
/// </summary>
public sealed class GitHubCommandResolver : IPluginCommandResolver
{
    /// <inheritdoc />
    public string PluginName => "github";
    /// <summary>
    /// Attempts to create a command object from an operation name and raw parameter payload.
    /// </summary>
    /// <param name="operationName">Requested GitHub operation name.</param>
    /// <param name="parameters">Raw JSON parameters supplied by the caller.</param>
    /// <param name="context">Execution scope for the resolved command.</param>
    /// <returns>The resolved plugin command, or <c>null</c> when no command matches the request.</returns>
    public IPluginCommand? TryCreate(string operationName, JsonElement parameters, ScopeContext context)
    {
        // Lowercasing with the invariant culture lets callers send camel-case names such as
        // addComment or setIssueState, which then match the all-lowercase arms below. A null name
        // throws here, before any matching.
        operationName = operationName.ToLowerInvariant();

        // Plural resource name taken from the prefix, used only by the list arm when no resource
        // parameter is given. For example, pr_list gives prs and commit_list gives commits, while
        // plain list matches no prefix and falls back to an empty string.
        var resource = operationName switch
        {
            "code_search" => "code",
            _ when operationName.StartsWith("repo_", StringComparison.Ordinal)        => "repos",
            _ when operationName.StartsWith("issue_", StringComparison.Ordinal)       => "issues",
            _ when operationName.StartsWith("pr_", StringComparison.Ordinal)          => "prs",
            _ when operationName.StartsWith("commit_", StringComparison.Ordinal)      => "commits",
            _ => null
        };

        // Singular counterpart used as the default resource by the read arm and by create/update;
        // repo_read gives repo and issue_read gives issue. The names read, create and update carry
        // no prefix, so for them only an explicit resource parameter sets it.
        var readResource = operationName switch
        {
            _ when operationName.StartsWith("repo_", StringComparison.Ordinal)   => "repo",
            _ when operationName.StartsWith("issue_", StringComparison.Ordinal)  => "issue",
            _ when operationName.StartsWith("pr_", StringComparison.Ordinal)     => "pr",
            _ when operationName.StartsWith("commit_", StringComparison.Ordinal) => "commit",
            _ => null
        };

        // Each arm builds one command type, and no constant appears in two arms, so only the
        // trailing discard's position matters. Guarded arms test that required strings exist and
        // are not blank, or that TryGetIntFlex yields a number; when a test fails they fall
        // through to the discard and return null. Unguarded arms call GetProperty, which throws
        // KeyNotFoundException for a missing key, and GetString, which throws for a non-string
        // value. In search and list, the nested Number call makes limit, then 30, the fallback for
        // perPage. Names such as r and o can repeat because each arm scopes its own pattern
        // variables.
        return operationName switch
        {
            // ---- Search -----------------------------------------------------
            "query" or "code_search" or "issue_query" => new GitHubSearchCommand
            {
                Query = parameters.TryGetProperty("q", out var q) ? q.GetString()! : BuildSearchQuery(operationName, parameters),
                Type = parameters.TryGetProperty("type", out var t) ? t.GetString()! : operationName == "code_search" ? "code" : "issues",
                PerPage = JsonParameters.Number(parameters, "perPage", JsonParameters.Number(parameters, "limit", 30)),
                Page = JsonParameters.Number(parameters, "page", 1),
                Context = context
            },

            // ---- Read (consolidated repo/issue/pr/commit read) --------------
            "read" or "repo_read" or "issue_read" or "pr_read" =>
                ReadCommand(parameters, parameters.TryGetProperty("resource", out var r) ? r.GetString()! : readResource ?? string.Empty, context),

            // ---- List (consolidated repo/issue/pr/commit list) --------------
            "commit_list" or "list" or "repo_list" or "issue_list" or "pr_list" => new GitHubListCommand
            {
                Resource = parameters.TryGetProperty("resource", out var r) ? r.GetString()! : resource ?? string.Empty,
                Owner = parameters.TryGetProperty("owner", out var o) ? o.GetString() : null,
                Repo = parameters.TryGetProperty("repo", out var rp) ? rp.GetString() : null,
                PerPage = JsonParameters.Number(parameters, "perPage", JsonParameters.Number(parameters, "limit", 30)),
                Page = JsonParameters.Number(parameters, "page", 1),
                State = parameters.TryGetProperty("state", out var st) ? st.GetString()! : "open",
                Context = context
            },

            // ---- Issue write ------------------------------------------------
            "issue_create" => new GitHubIssueCreateCommand
            {
                Owner = parameters.TryGetProperty("owner", out var o) ? o.GetString() : null,
                Repo = parameters.GetProperty("repo").GetString()!,
                Title = parameters.GetProperty("title").GetString()!,
                Body = parameters.TryGetProperty("body", out var b) ? b.GetString()! : "",
                Labels = parameters.TryGetProperty("labels", out var l) ? System.Text.Json.JsonSerializer.Deserialize<string[]>(l) : null,
                Context = context
            },
            "pr_create" => new GitHubPrCreateCommand
            {
                Owner = parameters.TryGetProperty("owner", out var o) ? o.GetString() : null,
                Repo = parameters.GetProperty("repo").GetString()!,
                Title = parameters.GetProperty("title").GetString()!,
                Head = parameters.GetProperty("head").GetString()!,
                Base = parameters.GetProperty("base").GetString()!,
                Body = parameters.TryGetProperty("body", out var b) ? b.GetString()! : "",
                Context = context
            },
            "pr_comment" or "issue_comment" => new GitHubCommentCommand
            {
                Owner = parameters.TryGetProperty("owner", out var o) ? o.GetString() : null,
                Repo = parameters.GetProperty("repo").GetString()!,
                Number = JsonParameters.RequiredNumber(parameters, "number"),
                Body = parameters.GetProperty("body").GetString()!,
                Context = context
            },

            // ---- Consolidated create / update -------------------------------
            "create" or "update" => new GitHubUpsertCommand
            {
                Resource = parameters.TryGetProperty("resource", out var r) ? r.GetString()! : readResource ?? string.Empty,
                Owner = parameters.TryGetProperty("owner", out var o) ? o.GetString() : null,
                Repo = parameters.GetProperty("repo").GetString()!,
                Body = parameters.GetProperty("body"),
                Number = JsonParameters.Number(parameters, "number", 0),
                Context = context
            },

            // ---- Assignable search -----------------------------------------
            "assignable_search" => new GitHubAssignableSearchCommand
            {
                Repo = parameters.GetProperty("repo").GetString()!,
                Query = parameters.TryGetProperty("query", out var q) ? q.GetString() : null,
                PerPage = JsonParameters.Number(parameters, "perPage", 30),
                Context = context
            },

            "escalation_create" => new GitHubEscalationCreateCommand
            {
                Repo = parameters.GetProperty("repo").GetString()!,
                Title = parameters.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                Body = parameters.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "",
                ThreadToken = parameters.TryGetProperty("threadToken", out var tt) ? tt.GetString() ?? "" : "",
                AssigneeLogin = parameters.TryGetProperty("assigneeLogin", out var ae) ? (string.IsNullOrWhiteSpace(ae.GetString()) ? null : ae.GetString()) : null,
                Context = context
            },
            "release_create" when parameters.TryGetProperty("repo", out var rlRepo) && !string.IsNullOrWhiteSpace(rlRepo.GetString()) &&
                parameters.TryGetProperty("tagName", out var rlTag) && !string.IsNullOrWhiteSpace(rlTag.GetString()) => new GitHubReleaseCreateCommand
                {
                    Repo = rlRepo.GetString()!,
                    TagName = rlTag.GetString()!,
                    Name = parameters.TryGetProperty("name", out var rlName) ? rlName.GetString() ?? "" : "",
                    Body = parameters.TryGetProperty("body", out var rlBody) ? rlBody.GetString() ?? "" : "",
                    Prerelease = parameters.TryGetProperty("prerelease", out var rlPre) && rlPre.ValueKind == System.Text.Json.JsonValueKind.True,
                    TargetCommitish = parameters.TryGetProperty("targetCommitish", out var rlTarg)
                        ? (string.IsNullOrWhiteSpace(rlTarg.GetString()) ? null : rlTarg.GetString())
                        : null,
                    Context = context
                },
            "git_ref_get" when parameters.TryGetProperty("repo", out var rgRepo) && !string.IsNullOrWhiteSpace(rgRepo.GetString()) &&
                parameters.TryGetProperty("ref", out var rgRef) && !string.IsNullOrWhiteSpace(rgRef.GetString()) => new GitHubGitRefGetCommand
                {
                    Repo = rgRepo.GetString()!,
                    Ref = rgRef.GetString()!,
                    Context = context
                },
            "git_compare" when parameters.TryGetProperty("repo", out var cmRepo) && !string.IsNullOrWhiteSpace(cmRepo.GetString()) &&
                parameters.TryGetProperty("base", out var cmBase) && !string.IsNullOrWhiteSpace(cmBase.GetString()) &&
                parameters.TryGetProperty("head", out var cmHead) && !string.IsNullOrWhiteSpace(cmHead.GetString()) => new GitHubCompareCommand
                {
                    Repo = cmRepo.GetString()!,
                    Base = cmBase.GetString()!,
                    Head = cmHead.GetString()!,
                    Context = context
                },
            "git_tree" when parameters.TryGetProperty("repo", out var gtRepo) && !string.IsNullOrWhiteSpace(gtRepo.GetString()) &&
                parameters.TryGetProperty("ref", out var gtRef) && !string.IsNullOrWhiteSpace(gtRef.GetString()) => new GitHubGitTreeCommand
                {
                    Repo = gtRepo.GetString()!,
                    Ref = gtRef.GetString()!,
                    Context = context
                },
            "repo_contents" when parameters.TryGetProperty("repo", out var rcRepo) && !string.IsNullOrWhiteSpace(rcRepo.GetString()) &&
                parameters.TryGetProperty("path", out var rcPath) && !string.IsNullOrWhiteSpace(rcPath.GetString()) => new GitHubRepoContentsCommand
                {
                    Repo = rcRepo.GetString()!,
                    Path = rcPath.GetString()!,
                    Ref = parameters.TryGetProperty("ref", out var rcRef) ? (string.IsNullOrWhiteSpace(rcRef.GetString()) ? null : rcRef.GetString()) : null,
                    Context = context
                },
            "pull_files" when parameters.TryGetProperty("repo", out var pfRepo) && !string.IsNullOrWhiteSpace(pfRepo.GetString()) &&
                TryGetIntFlex(parameters, "number") is { } pfNumber => new GitHubPullFilesCommand
                {
                    Repo = pfRepo.GetString()!,
                    Number = pfNumber,
                    Context = context
                },
            "branch_create" when parameters.TryGetProperty("repo", out var bcRepo) && !string.IsNullOrWhiteSpace(bcRepo.GetString()) &&
                parameters.TryGetProperty("branchName", out var bcName) && !string.IsNullOrWhiteSpace(bcName.GetString()) &&
                parameters.TryGetProperty("sha", out var bcSha) && !string.IsNullOrWhiteSpace(bcSha.GetString()) => new GitHubBranchCreateCommand
                {
                    Repo = bcRepo.GetString()!,
                    BranchName = bcName.GetString()!,
                    Sha = bcSha.GetString()!,
                    Context = context
                },
            "addcomment" when TryGetIntFlex(parameters, "number") is { } acNumber => new GitHubAddCommentCommand
            {
                Repo = parameters.GetProperty("repo").GetString()!,
                Number = acNumber,
                Text = parameters.GetProperty("body").GetString()!,
                Context = context
            },
            "addlabels" or "issue_add_labels" when TryGetIntFlex(parameters, "number") is { } alNumber => new GitHubAddLabelsCommand
            {
                Repo = parameters.GetProperty("repo").GetString()!,
                Number = alNumber,
                Labels = ParseLabelsFlex(parameters, "labels") ?? Array.Empty<string>(),
                Context = context
            },
            "setissuestate" or "issue_set_state" when TryGetIntFlex(parameters, "number") is { } isNumber => new GitHubSetIssueStateCommand
            {
                Repo = parameters.GetProperty("repo").GetString()!,
                Number = isNumber,
                State = parameters.GetProperty("state").GetString()!,
                Context = context
            },
            "setpullrequeststate" or "pr_set_state" when TryGetIntFlex(parameters, "number") is { } prNumber => new GitHubSetPullRequestStateCommand
            {
                Repo = parameters.GetProperty("repo").GetString()!,
                Number = prNumber,
                State = parameters.GetProperty("state").GetString()!,
                Context = context
            },

            // ---- Unknown -----------------------------------------------------
            _ => null
        };
    }

    /// <summary>
    /// Builds a space-separated GitHub search string for the search arm when no q is supplied. For
    /// example, owner team, repo site, state closed, labels ["bug"] and operation issue_query give
    /// repo:team/site state:closed label:"bug" is:issue.
    /// </summary>
    private static string BuildSearchQuery(string operationName, JsonElement p)
    {
        // Every appended term ends with a space, and the final TrimEnd removes the last one.
        var sb = new System.Text.StringBuilder();
        // GetString throws InvalidOperationException when owner or repo is not a JSON string; a
        // JSON null gives null and is then treated like a missing key.
        var owner = p.TryGetProperty("owner", out var o) ? o.GetString() : null;
        var repo = p.TryGetProperty("repo", out var r) ? r.GetString() : null;
        // A repo without an owner goes in as a bare free-text term rather than a repo: qualifier,
        // and an owner without a repo narrows the search to user:owner.
        if (!string.IsNullOrWhiteSpace(repo))
            sb.Append(string.IsNullOrWhiteSpace(owner) ? $"{repo} " : $"repo:{owner}/{repo} ");
        else if (!string.IsNullOrWhiteSpace(owner))
            sb.Append($"user:{owner} ");

        if (p.TryGetProperty("state", out var state))
        {
            var s = state.GetString();
            // The value all is dropped because leaving out the qualifier already covers every
            // state; blank values are skipped too.
            if (!string.IsNullOrWhiteSpace(s) && s != "all")
                sb.Append($"state:{s} ");
        }
        if (p.TryGetProperty("assignee", out var assignee))
        {
            var a = assignee.GetString();
            if (!string.IsNullOrWhiteSpace(a))
                sb.Append($"assignee:{a} ");
        }
        // Labels count only when given as a JSON array, so a single string is ignored here, unlike
        // in ParseLabelsFlex. Each label is quoted so that one containing spaces stays a single
        // qualifier.
        if (p.TryGetProperty("labels", out var labels) && labels.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var label in labels.EnumerateArray())
            {
                var l = label.GetString();
                if (!string.IsNullOrWhiteSpace(l))
                    sb.Append($"label:\"{l}\" ");
            }
        }
        // The since value is passed through unchanged as a lower bound on update time.
        if (p.TryGetProperty("since", out var since))
        {
            var s = since.GetString();
            if (!string.IsNullOrWhiteSpace(s))
                sb.Append($"updated:>={s} ");
        }

        // Only issue_query adds is:issue; query and code_search add no kind qualifier to the text.
        if (operationName == "issue_query")
            sb.Append("is:issue ");

        // With no usable fields the result is an empty string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Reads an integer given either as a JSON number or as a numeric string, so 7 and "7" both
    /// give 7. It returns null when the key is missing, the number has a fraction or exceeds the
    /// Int32 range, the string does not parse, or the value is some other kind. The guarded arms
    /// treat that null as no match.
    /// </summary>
    private static int? TryGetIntFlex(JsonElement p, string name)
    {
        if (!p.TryGetProperty(name, out var el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.Number => el.TryGetInt32(out var v) ? v : null,
            JsonValueKind.String => int.TryParse(el.GetString(), out var v) ? v : null,
            _ => null
        };
    }

    /// <summary>
    /// Accepts labels as a JSON array or as a string whose text is a JSON array; both give the same
    /// array. A plain string such as bug is not JSON text, so Deserialize throws JsonException. A
    /// JSON null string becomes "[]" and so an empty array. A missing key or any other kind yields
    /// null, which the addlabels arm replaces with an empty array.
    /// </summary>
    private static string[]? ParseLabelsFlex(JsonElement p, string name)
    {
        if (!p.TryGetProperty(name, out var el)) return null;
        return el.ValueKind switch
        {
            JsonValueKind.Array => JsonSerializer.Deserialize<string[]>(el, (JsonSerializerOptions?)null),
            JsonValueKind.String => JsonSerializer.Deserialize<string[]>(el.GetString() ?? "[]", (JsonSerializerOptions?)null),
            _ => null
        };
    }

    /// <summary>
    /// Builds the single-item read command. Issue and PR reads need a number and commit reads need
    /// a sha. Other resources, including the empty resource from a bare read, take number when
    /// present or 0.
    /// </summary>
    private static GitHubGetByIdCommand ReadCommand(JsonElement parameters, string resource, ScopeContext context)
    {
        // pull_request is accepted as a synonym for pr; it can only arrive through an explicit
        // resource parameter, since no prefix maps to it.
        var byNumber = resource is "issue" or "pr" or "pull_request";
        var sha = parameters.TryGetProperty("sha", out var shaEl) ? shaEl.GetString() : null;
        // Unlike the guarded arms of TryCreate, a commit read without a sha throws instead of
        // returning null, so the exception reaches whoever called TryCreate.
        if (resource == "commit" && string.IsNullOrWhiteSpace(sha))
            throw new KeyNotFoundException("'sha' is required to read a commit.");
        // Repo falls back to an empty string rather than throwing when the key is absent.
        return new GitHubGetByIdCommand
        {
            Resource = resource,
            Owner = parameters.TryGetProperty("owner", out var o) ? o.GetString() : null,
            Repo = parameters.TryGetProperty("repo", out var r) ? r.GetString()! : string.Empty,
            Number = byNumber ? JsonParameters.RequiredNumber(parameters, "number") : JsonParameters.Number(parameters, "number", 0),
            Sha = sha,
            Context = context
        };
    }
}
