/*
 * Builds two in-code lifecycle schemes, for GitHub issues and pull requests, by passing one shared
 * graph builder a per-flavour GithubOps record. Build sets up five states and a fixed transition
 * list through local factory functions. Every effect is a "github" plugin-op step made by Comment,
 * Labels, SetIssueState or SetPrState, and each routes its parameters through P, so all steps
 * carry the repo and number placeholders. The flavour-specific effect lists are functions of an id
 * prefix, so Build can call them once per source state and still get distinct effect ids. In the
 * resulting graph every state is reachable from "new", every state has an outgoing transition and
 * no transition targets "new", so SchemeLints' unreachable_state, dead_end and illegal_cycle rules
 * find nothing.
 */
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application.Schemes;

/// <summary>
/// The bundled GitHub lifecycle schemes for issues and pull requests. Both share
/// the same states and transitions:
///
///   ack / comment / defer / escalate / step_approved / step_rejected /
///   resolve_completed / resolve_rejected (on the non-terminal states), and
///   reopen (on done / wont_do).
///
/// They differ ONLY in the comment action id and in the effects of the
/// resolve and reopen transitions, all of them GitHub plugin-op steps.
/// </summary>
public static class GithubItemScheme
{
    /// <summary>
    /// These ids are passed to Build as its schemeId, which goes into two argument positions of the
    /// LifecycleScheme constructor.
    /// </summary>
    public const string IssueSchemeId = "github-issue";
    public const string PrSchemeId = "github-pr";

    /// <summary>
    /// State ids serve as both LifecycleState ids and transition endpoints, and also form the
    /// suffix of generated ids, e.g. "resolve_completed_" + "in_progress".
    /// </summary>
    private const string StNew = "new";
    private const string StInProgress = "in_progress";
    private const string StReopened = "reopened";
    private const string StDone = "done";
    private const string StWontDo = "wont_do";

    /// <summary>The <c>github-issue</c> scheme.</summary>
    public static LifecycleScheme BuildIssue() => Build(IssueSchemeId, IssueOps());

    /// <summary>The <c>github-pr</c> scheme.</summary>
    public static LifecycleScheme BuildPr() => Build(PrSchemeId, PrOps());

    /// <summary>
    /// Both issue resolutions close the issue through setIssueState and differ only in the comment
    /// text, while reopen sets the state back to "open". Effect ids come from the prefix p: with p
    /// = "rc_new" the steps get "rc_new-close" and "rc_new-c".
    /// </summary>
    private static GithubOps IssueOps() => new(
        "github:issue:comment",
        ResolveCompleted: p => [
            SetIssueState(p + "-close", "closed"),
            Comment(p + "-c", "github:issue:comment", "Resolved by {{properties.ResolvedBy}}")],
        ResolveRejected: p => [
            SetIssueState(p + "-close", "closed"),
            Comment(p + "-c", "github:issue:comment", "Closed: {{properties.Notes}}")],
        Reopen: p => [
            SetIssueState(p + "-open", "open"),
            Comment(p + "-c", "github:issue:comment", "Reopened: {{properties.Reason}}")]);

    /// <summary>
    /// Pull-request resolutions change labels instead of state ("ready-to-merge" or "wontfix"), so
    /// a PR only changes state on reopen, through setPullRequestState.
    /// </summary>
    private static GithubOps PrOps() => new(
        "github:pr:comment",
        ResolveCompleted: p => [
            Labels(p + "-lbl", "ready-to-merge"),
            Comment(p + "-c", "github:pr:comment", "Resolved by {{properties.ResolvedBy}} — ready to merge")],
        ResolveRejected: p => [
            Labels(p + "-lbl", "wontfix"),
            Comment(p + "-c", "github:pr:comment", "Won't merge: {{properties.Notes}}")],
        Reopen: p => [
            SetPrState(p + "-open", "open"),
            Comment(p + "-c", "github:pr:comment", "Reopened: {{properties.Reason}}")]);

    /// <summary>
    /// The comment action id and the resolve / reopen effect lists for one item flavour.
    /// </summary>
    private sealed record GithubOps(
        string CommentActionId,
        Func<string, IReadOnlyList<EffectStep>> ResolveCompleted,
        Func<string, IReadOnlyList<EffectStep>> ResolveRejected,
        Func<string, IReadOnlyList<EffectStep>> Reopen);

    /// <summary>
    /// The local factories capture ops, which is how the flavour's comment action id reaches every
    /// comment effect without being passed to each call.
    /// </summary>
    private static LifecycleScheme Build(string schemeId, GithubOps ops)
    {
        // ───── transitions ───────────────────────────────────────────

        LifecycleTransition Ack(string from) => new(
            "ack_" + from, "ack", from, StInProgress, null,
            new List<EffectStep>
            {
                Labels("ack-lbl_" + from, "acknowledged"),
                Comment("ack-c_" + from, ops.CommentActionId, "Acknowledged by {{properties.AckedBy}}"),
            });

        // From "new" these targeted transitions move the item to in_progress, and from any other
        // state they loop back to the same state. The transition and its single effect share the
        // id "comment_" + from.
        LifecycleTransition CommentOn(string from, string to) => new(
            "comment_" + from, "comment", from, to, null,
            new List<EffectStep> { Comment("comment_" + from, ops.CommentActionId, "{{properties.Text}}") });

        LifecycleTransition Defer(string from, string to) => new(
            "defer_" + from, "defer", from, to, null,
            new List<EffectStep> { Comment("defer_" + from, ops.CommentActionId, "Deferred until {{properties.DeferredUntil}}") });

        // Escalation always adds the "escalated" label before commenting. Because the list order
        // is fixed, the label step comes first in the effect chain.
        LifecycleTransition Escalate(string from, string to) => new(
            "escalate_" + from, "escalate", from, to, null,
            new List<EffectStep>
            {
                Labels("esc-lbl_" + from, "escalated"),
                Comment("esc-c_" + from, ops.CommentActionId, "Escalated to level {{properties.NewLevel}}"),
            });

        LifecycleTransition StepApproved(string from, string to) => new(
            "step_approved_" + from, "step_approved", from, to, null,
            new List<EffectStep>
            {
                Comment("step-app_" + from, ops.CommentActionId, "Workflow step approved by {{properties.ApprovedBy}}"),
            });

        LifecycleTransition StepRejected(string from, string to) => new(
            "step_rejected_" + from, "step_rejected", from, to, null,
            new List<EffectStep>
            {
                Comment("step-rej_" + from, ops.CommentActionId, "Workflow step rejected by {{properties.RejectedBy}}"),
            });

        // Resolve transitions always end in done or wont_do. Prefixing "rc_" or "rr_" plus the
        // source state keeps effect ids unique per source state, e.g. "rc_reopened-close" versus
        // "rc_new-close".
        LifecycleTransition ResolveCompleted(string from) => new(
            "resolve_completed_" + from, "resolve_completed", from, StDone, null,
            ops.ResolveCompleted("rc_" + from));

        LifecycleTransition ResolveRejected(string from) => new(
            "resolve_rejected_" + from, "resolve_rejected", from, StWontDo, null,
            ops.ResolveRejected("rr_" + from));

        // Reopen uses the prefix "ro_", so the issue flavour yields ids like "ro_done-open" and
        // "ro_done-c".
        LifecycleTransition Reopen(string from) => new(
            "reopen_" + from, "reopen", from, StReopened, null,
            ops.Reopen("ro_" + from));

        // ───── scheme ────────────────────────────────────────────────
        // No per-state grants.

        var states = new List<LifecycleState>
        {
            St(StNew, "New", initial: true),
            St(StInProgress, "In progress"),
            St(StReopened, "Reopened"),
            St(StDone, "Done"),
            St(StWontDo, "Won't do"),
        };

        // Ack is offered only from new and reopened, not from in_progress. Done and wont_do have
        // reopen as their only outgoing transition, which gives them the outgoing edge the
        // dead_end lint looks for.
        var transitions = new List<LifecycleTransition>
        {
            Ack(StNew), CommentOn(StNew, StInProgress), Defer(StNew, StInProgress),
            Escalate(StNew, StInProgress), StepApproved(StNew, StInProgress), StepRejected(StNew, StInProgress),
            ResolveCompleted(StNew), ResolveRejected(StNew),

            CommentOn(StInProgress, StInProgress), Defer(StInProgress, StInProgress),
            Escalate(StInProgress, StInProgress), StepApproved(StInProgress, StInProgress),
            StepRejected(StInProgress, StInProgress),
            ResolveCompleted(StInProgress), ResolveRejected(StInProgress),

            Reopen(StDone), Reopen(StWontDo),

            Ack(StReopened), CommentOn(StReopened, StReopened), Defer(StReopened, StReopened),
            Escalate(StReopened, StReopened), StepApproved(StReopened, StReopened),
            StepRejected(StReopened, StReopened),
            ResolveCompleted(StReopened), ResolveRejected(StReopened),
        };

        return new LifecycleScheme(schemeId, 1, schemeId, states, transitions);
    }

    /// <summary>
    /// A plugin-op comment step: <paramref name="actionId"/> is set as the step's
    /// <c>ActionId</c>.
    /// </summary>
    private static EffectStep Comment(string id, string actionId, string body) =>
        EffectStep.PluginOp(id, "github", "addComment", P(("body", body))) with { ActionId = actionId };

    /// <summary>A plugin-op add-labels step.</summary>
    private static EffectStep Labels(string id, string label) =>
        EffectStep.PluginOp(id, "github", "addLabels", P(("labels", "[\"" + label + "\"]"))) with
        { ActionId = "github:issue:add_labels" };

    /// <summary>
    /// Issue and pull-request state changes call different plugin operations and carry different
    /// action ids, so each flavour's reopen targets its own operation.
    /// </summary>
    private static EffectStep SetIssueState(string id, string state) =>
        EffectStep.PluginOp(id, "github", "setIssueState", P(("state", state))) with
        { ActionId = "github:issue:set_state" };

    private static EffectStep SetPrState(string id, string state) =>
        EffectStep.PluginOp(id, "github", "setPullRequestState", P(("state", state))) with
        { ActionId = "github:pr:set_state" };

    /// <summary>
    /// Returns a fresh dictionary for each call, so steps never share a parameter map.
    /// </summary>
    private static Dictionary<string, string> P(params (string key, string value)[] extra)
    {
        // The "{{repo}}" and "{{number}}" template placeholders are seeded first, so every step
        // built through P carries them.
        var p = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["repo"] = "{{repo}}",
            ["number"] = "{{number}}",
        };
        // Extra pairs are written by indexer, so a later pair with the same key replaces an
        // earlier value, and that includes repo or number. For example, P(("state", "closed"))
        // yields three entries.
        foreach (var (key, value) in extra)
            p[key] = value;
        return p;
    }

    /// <summary>
    /// The fourth constructor argument is fixed to false and the grant array is empty, so no state
    /// built here gets field grants.
    /// </summary>
    internal static LifecycleState St(string id, string name, bool initial = false) =>
        new(id, name, initial, false, Array.Empty<FieldGrant>());
}
