/*
 * Declares one lifecycle scheme for Jira issues as static data: five states and the transitions
 * between them, each transition carrying the ordered plugin-op steps it runs. Build assembles the
 * scheme from small factory helpers, one per transition kind, so each kind is generated for
 * several source states. Every helper ends in Op, which turns a short operation name plus
 * name/value pairs into a "jira" plugin-op step and tags it with a matching action id. Parameter
 * values are template strings such as {{entityId}} or {{properties.Text}}.
 */
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application.Schemes;

/// <summary>
/// The "Jira issue lifecycle" guest scheme, expressed declaratively. Each transition carries
/// the Jira plugin-op steps it runs.
/// </summary>
public static class JiraIssueScheme
{
    /// <summary>
    /// Both constants hold the same text and are passed side by side to the scheme constructor as
    /// its id and adapter key.
    /// </summary>
    public const string SchemeId = "jira-issue";
    public const string AdapterKey = "jira-issue";

    /// <summary>
    /// Transition ids are formed as kind plus "_" plus one of these state ids.
    /// </summary>
    private const string StNew = "new";
    private const string StInProgress = "in_progress";
    private const string StReopened = "reopened";
    private const string StDone = "done";
    private const string StWontDo = "wont_do";

    /// <summary>
    /// New is the only state flagged initial. Done and Won't do have Reopen as their only outgoing
    /// transition. From New, every non-resolving kind lands in In progress, while In progress and
    /// Reopened keep their state for those kinds.
    /// </summary>
    public static LifecycleScheme Build()
    {
        return new LifecycleScheme(
            SchemeId, version: 1, AdapterKey,
            states:
            [
                new LifecycleState(StNew, "New", IsInitial: true, IsTerminal: false, []),
                new LifecycleState(StInProgress, "In progress", false, false, []),
                new LifecycleState(StReopened, "Reopened", false, false, []),
                new LifecycleState(StDone, "Done", false, false, []),
                new LifecycleState(StWontDo, "Won't do", false, false, []),
            ],
            transitions:
            [
                // Ack: a fresh issue moves to In progress; a reopened issue settles back to it.
                Ack(StNew),
                Comment(StNew, StInProgress),
                Defer(StNew, StInProgress),
                Escalate(StNew, StInProgress),
                StepApproved(StNew, StInProgress),
                StepRejected(StNew, StInProgress),
                ResolveCompleted(StNew),
                ResolveRejected(StNew),
                Comment(StInProgress, StInProgress),
                Defer(StInProgress, StInProgress),
                Escalate(StInProgress, StInProgress),
                StepApproved(StInProgress, StInProgress),
                StepRejected(StInProgress, StInProgress),
                ResolveCompleted(StInProgress),
                ResolveRejected(StInProgress),
                Reopen(StDone),
                Reopen(StWontDo),
                Ack(StReopened),
                Comment(StReopened, StReopened),
                Defer(StReopened, StReopened),
                Escalate(StReopened, StReopened),
                StepApproved(StReopened, StReopened),
                StepRejected(StReopened, StReopened),
                ResolveCompleted(StReopened),
                ResolveRejected(StReopened),
            ]);
    }

    /// <summary>
    /// Always targets In progress; for example Ack(StNew) yields id "ack_new". The step passes the
    /// Jira transition name "In Progress" as transitionId.
    /// </summary>
    private static LifecycleTransition Ack(string from) => new($"ack_{from}", "ack", from, StInProgress, null,
        [Op("ack", "transition", ("key", "{{entityId}}"), ("transitionId", "In Progress"))]);

    /// <summary>
    /// Targets Done, and the step passes the Jira transition name "Done".
    /// </summary>
    private static LifecycleTransition ResolveCompleted(string from) => new($"resolve_completed_{from}", "resolve_completed", from, StDone, null,
        [Op("resolve", "transition", ("key", "{{entityId}}"), ("transitionId", "Done"))]);

    /// <summary>
    /// Targets Won't do, and the step passes the Jira transition name "Won't Do".
    /// </summary>
    private static LifecycleTransition ResolveRejected(string from) => new($"resolve_rejected_{from}", "resolve_rejected", from, StWontDo, null,
        [Op("resolve", "transition", ("key", "{{entityId}}"), ("transitionId", "Won't Do"))]);

    /// <summary>
    /// Runs two steps in order: move the issue to Open, then comment with the supplied Reason.
    /// </summary>
    private static LifecycleTransition Reopen(string from) => new($"reopen_{from}", "reopen", from, StReopened, null,
    [
        Op("reopen-open", "transition", ("key", "{{entityId}}"), ("transitionId", "Open")),
        Op("reopen-comment", "comment", ("key", "{{entityId}}"), ("body", "Reopened: {{properties.Reason}}")),
    ]);

    /// <summary>
    /// The separate to argument lets one helper serve both New→In progress and self-loops.
    /// Comment(StInProgress, StInProgress) yields id "comment_in_progress".
    /// </summary>
    private static LifecycleTransition Comment(string from, string to) => new($"comment_{from}", "comment", from, to, null,
        [Op("comment", "comment", ("key", "{{entityId}}"), ("body", "{{properties.Text}}"))]);

    private static LifecycleTransition Defer(string from, string to) => new($"defer_{from}", "defer", from, to, null,
        [Op("defer", "comment", ("key", "{{entityId}}"), ("body", "Deferred until {{properties.DeferredUntil}}"))]);

    private static LifecycleTransition StepApproved(string from, string to) => new($"step_approved_{from}", "step_approved", from, to, null,
        [Op("step-approved", "comment", ("key", "{{entityId}}"), ("body", "Workflow step approved by {{properties.ApprovedBy}}"))]);

    private static LifecycleTransition StepRejected(string from, string to) => new($"step_rejected_{from}", "step_rejected", from, to, null,
        [Op("step-rejected", "comment", ("key", "{{entityId}}"), ("body", "Workflow step rejected by {{properties.RejectedBy}}"))]);

    /// <summary>
    /// Assign, set priority, then comment. Only the priority step sets ContinueOnFailure, so it is
    /// the one step marked to let the sequence go on after it fails.
    /// </summary>
    private static LifecycleTransition Escalate(string from, string to) => new($"escalate_{from}", "escalate", from, to, null,
    [
        Op("esc-assign", "assign", ("key", "{{entityId}}"), ("accountId", "{{properties.EscalateTarget}}")),
        Op("esc-priority", "set_priority", ("key", "{{entityId}}"), ("priorityId", "{{properties.EscalatePriority}}")) with { ContinueOnFailure = true },
        Op("esc-comment", "comment", ("key", "{{entityId}}"), ("body", "Escalated to level {{properties.NewLevel}}: {{properties.EscalateNote}}")),
    ]);

    /// <summary>A Jira plugin-op step, bound to the plugin's <c>jira:issue:*</c> op vocabulary.</summary>
    private static EffectStep Op(string id, string operation, params (string name, string value)[] parameters)
    {
        // Any operation outside these four throws ArgumentOutOfRangeException, so a misspelled
        // operation name fails when Build runs.
        var actionId = operation switch
        {
            "transition" => "jira:issue:transition",
            "comment" => "jira:issue:comment",
            "assign" => "jira:issue:assign",
            "set_priority" => "jira:issue:set_priority",
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, "unmapped jira op"),
        };
        // Parameter names are keyed ordinally, so they are case-sensitive, and ToDictionary throws
        // if the same name is given twice.
        return EffectStep.PluginOp(id, "jira", operation, parameters.ToDictionary(p => p.name, p => p.value, StringComparer.Ordinal)) with { ActionId = actionId };
    }
}
