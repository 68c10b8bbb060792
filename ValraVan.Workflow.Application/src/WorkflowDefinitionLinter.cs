using System.Globalization;
using ValraVan.Predicates;
using ValraVan.SharedKernel.Approvals;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>
/// Structural and referential checks on a workflow definition. <b>Lint, never execution:</b>
/// these findings flag definitions that would misbehave if run; nothing here refuses to start one.
/// </summary>
public static class WorkflowDefinitionLinter
{
    /// <summary>
    /// The effect parameter that bounds an approval's validity window, in seconds.
    /// </summary>
    private const string ValiditySecondsParameter = "validitySeconds";

    /// <summary>
    /// Lints a definition against the requesting participant process's published vocabulary.
    /// </summary>
    public static IReadOnlyList<LintFinding> Validate(
        WorkflowDefinition def,
        IReadOnlyCollection<string> participantStatusVocabulary)
    {
        ArgumentNullException.ThrowIfNull(def);
        ArgumentNullException.ThrowIfNull(participantStatusVocabulary);

        var findings = new List<LintFinding>();
        // Node ids are compared ordinally wherever this set and the reachable set meet.
        var terminal = def.Nodes.Where(n => n.Terminal).Select(n => n.Id).ToHashSet(StringComparer.Ordinal);

        if (terminal.Count == 0)
        {
            findings.Add(new LintFinding(LintSeverity.Error, "no-terminal",
                "The definition has no terminal node — a case could never complete."));
        }
        else
        {
            var reachable = Reachable(def);
            // One reachable terminal is enough. Terminals that can never be reached are not
            // reported individually.
            if (!terminal.Any(reachable.Contains))
                findings.Add(new LintFinding(LintSeverity.Error, "unreachable-terminal",
                    "No terminal node is reachable from the initial node."));
        }

        // A caller's set is used as is, so its own comparer decides membership. Only a plain
        // collection is copied into an ordinal, case-sensitive set.
        var vocabulary = participantStatusVocabulary as IReadOnlySet<string>
            ?? new HashSet<string>(participantStatusVocabulary, StringComparer.Ordinal);
        foreach (var node in def.Nodes)
        {
            var status = node.MapsToStatus;
            if (status is not null && !vocabulary.Contains(status))
                findings.Add(new LintFinding(LintSeverity.Error, "maps-to-status-unknown",
                    $"Node '{node.Id}' maps to status '{status}', which is not in the participant adapter's state vocabulary."));
        }

        // A compensation is dispatched to a plugin, so only a plugin-op effect can carry one,
        // and its operation name must not be blank.
        foreach (var transition in def.Transitions)
        foreach (var effect in transition.Effects)
        {
            // Effects without a compensation are skipped here. A blank but non-null name falls
            // through and is reported below only when the effect is a plugin op.
            if (effect.CompensationOperationName is null)
                continue;

            if (effect.Kind != WorkflowEffectKind.PluginOp)
            {
                findings.Add(new LintFinding(LintSeverity.Error, "compensation-on-non-plugin-op",
                    $"Effect '{effect.Id}' on transition '{transition.Id}' is a {effect.Kind} effect carrying a compensation " +
                    $"('{effect.CompensationOperationName}'). Only plugin-op effects can be compensated: a " +
                    "SetField/Webhook/StatusProjection effect has no plugin name to dispatch the compensation to."));
            }
            else if (string.IsNullOrWhiteSpace(effect.CompensationOperationName))
            {
                findings.Add(new LintFinding(LintSeverity.Error, "compensation-name-blank",
                    $"Effect '{effect.Id}' on transition '{transition.Id}' has a blank compensation operation name. " +
                    "A blank op name is not rejected downstream — it is silently coerced to the plugin's generic Exec operation."));
            }
        }

        foreach (var transition in def.Transitions)
        foreach (var effect in transition.Effects)
        {
            // This is the mirror of the suspend-without-timeout check in ValidateApproval.
            // Together they require SuspendTimeout and SuspendUntilSignal to appear as a pair.
            if (effect.SuspendTimeout.HasValue && !effect.SuspendUntilSignal)
            {
                findings.Add(new LintFinding(LintSeverity.Error, "suspend-timeout-without-wait",
                    $"Effect '{effect.Id}' on transition '{transition.Id}' sets a SuspendTimeout but does not set " +
                    "SuspendUntilSignal. The timeout bounds a wait this effect never performs, so nothing would ever read it."));
            }
        }

        // A node→node transition is a state CHANGE; one that returns to the node it left
        // records a move that never happened.
        foreach (var transition in def.Transitions)
        {
            // A transition with a null or empty FromNodeId is never flagged as a self-loop, even
            // if its ToNodeId is also empty.
            if (!string.IsNullOrEmpty(transition.FromNodeId) &&
                string.Equals(transition.FromNodeId, transition.ToNodeId, StringComparison.Ordinal))
            {
                findings.Add(new LintFinding(LintSeverity.Error, "transition-to-self",
                    $"Transition '{transition.Id}' goes from '{transition.FromNodeId}' to itself. A transition is a state " +
                    "CHANGE; this one records a move that did not happen. If the intent is to act without moving, put the " +
                    "effects on a transition to a node the case actually reaches — a later return to this node is a cycle, " +
                    "which is allowed."));
            }
        }

        foreach (var transition in def.Transitions)
        foreach (var effect in transition.Effects)
        {
            if (effect.Kind == WorkflowEffectKind.Fail)
            {
                // A reason made only of whitespace counts as missing.
                if (!effect.Parameters.TryGetValue("reason", out var reason) || string.IsNullOrWhiteSpace(reason))
                {
                    findings.Add(new LintFinding(LintSeverity.Error, "fail-no-reason",
                        $"Fail effect '{effect.Id}' on transition '{transition.Id}' has no 'reason' parameter. The " +
                        "reason IS the effect — a case failed with a generic message says less than a case that quietly completed."));
                }
            }
        }

        // A subprocess effect must name its child definition, and that child must not be
        // the definition itself.
        foreach (var transition in def.Transitions)
        foreach (var effect in transition.Effects)
        {
            if (effect.Kind != WorkflowEffectKind.Subprocess)
                continue;

            if (!effect.Parameters.TryGetValue("definitionKey", out var childDefinitionKey) ||
                string.IsNullOrWhiteSpace(childDefinitionKey))
            {
                findings.Add(new LintFinding(LintSeverity.Error, "subprocess-no-definition-key",
                    $"Subprocess effect '{effect.Id}' on transition '{transition.Id}' names no child process: it " +
                    "needs a 'definitionKey' parameter. Without one the step fails closed the first time a case reaches it."));
                // Skipping ahead here avoids a second, misleading self-reference finding for a key
                // that is missing.
                continue;
            }

            // The comparison is ordinal, so a child key that differs from def.Key only in letter
            // case is not treated as a self-reference.
            if (string.Equals(childDefinitionKey, def.Key, StringComparison.Ordinal))
            {
                findings.Add(new LintFinding(LintSeverity.Error, "subprocess-self-reference",
                    $"Subprocess effect '{effect.Id}' on transition '{transition.Id}' names its own definition " +
                    $"('{def.Key}') as the child. The parent would wait for a child that starts " +
                    "another parent, without end."));
            }
        }

        // A guard on a variable the definition does not declare evaluates FALSE in silence,
        // so the token takes the default arc. A definition without declared variables skips
        // the parse.
        if (def.Vars.Count > 0)
        {
            // Declared names are matched case-sensitively against the names the guard parser
            // extracts.
            var declared = def.Vars.Select(v => v.Name).ToHashSet(StringComparer.Ordinal);
            foreach (var transition in def.Transitions)
            {
                if (string.IsNullOrWhiteSpace(transition.Guard))
                    continue;

                IReadOnlySet<string> names;
                try
                {
                    names = NRecoPredicateCore.ExtractVariables(transition.Guard);
                }
                catch (Exception ex)
                {
                    // Any exception from the parser becomes a finding instead of aborting the
                    // lint. The guard's variables are then unknown, so it is not checked further.
                    findings.Add(new LintFinding(LintSeverity.Error, "guard-unparseable",
                        $"Transition '{transition.Id}' has a guard that does not parse: {ex.Message}"));
                    continue;
                }

                // Each undeclared name gets its own finding. Names are sorted ordinally so the
                // output order stays stable between runs.
                foreach (var name in names.Where(n => !declared.Contains(n)).OrderBy(n => n, StringComparer.Ordinal))
                {
                    findings.Add(new LintFinding(LintSeverity.Error, "guard-var-undeclared",
                        $"Transition '{transition.Id}' guards on '{name}', which the definition does not declare. " +
                        $"Declared: [{string.Join(", ", declared.OrderBy(d => d, StringComparer.Ordinal))}]. " +
                        "An undeclared variable is not an error at runtime — it evaluates FALSE in silence, and the " +
                        "token takes the default arc instead of this one."));
                }
            }
        }

        // Approval checks run for every effect, not just approval effects. For an effect that sets
        // none of these parameters and does not suspend, they add nothing.
        foreach (var transition in def.Transitions)
        foreach (var effect in transition.Effects)
            ValidateApproval(transition, effect, findings);

        // Findings come back in the order the checks run. An empty list means the definition
        // raised nothing.
        return findings;
    }

    /// <summary>
    /// Lints one effect's approval parameters, so a loose definition fails at
    /// authoring time rather than the moment a real case reaches the step.
    /// </summary>
    private static void ValidateApproval(
        WorkflowTransition t, WorkflowEffect e, List<LintFinding> findings)
    {
        // The parse result is used only to learn whether approvers are present, which selects the
        // default window. Problems with the approver parameters come from ParameterProblems
        // instead.
        var parse = ApproverTargets.Parse(e.Parameters.GetValueOrDefault("approvers"));

        foreach (var problem in ApproverTargets.ParameterProblems(e.Parameters))
            findings.Add(new LintFinding(LintSeverity.Error, problem.Code,
                $"Effect '{e.Id}' on transition '{t.Id}': {problem.Message}."));

        // Without a timeout a suspended wait has no end of its own: when the approval's
        // window lapses the request becomes undecidable while the case waits forever.
        if (e.SuspendUntilSignal && e.SuspendTimeout is null)
        {
            findings.Add(new LintFinding(LintSeverity.Error, "suspend-without-timeout",
                $"Effect '{e.Id}' on transition '{t.Id}' suspends the case but sets no SuspendTimeout, so " +
                "the wait has no end. Nothing else bounds it: when the approval's own window lapses the " +
                "request becomes undecidable rather than resuming the case. Set SuspendTimeout, and put a " +
                "Decision gateway on the transition's target to handle the expiry."));
        }

        // Two numbers govern a timed approval: the validity window (prompt) and
        // SuspendTimeout (wait). A window that outlives the wait leaves the prompt
        // approvable after the case has moved on.
        var validityRaw = e.Parameters.GetValueOrDefault(ValiditySecondsParameter);
        int? validitySeconds = null;
        if (validityRaw is not null &&
            int.TryParse(validityRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedValiditySeconds) &&
            parsedValiditySeconds > 0)
        {
            // Zero and negative values are rejected, as are values that fail to parse, so
            // validitySeconds is either positive or null.
            validitySeconds = parsedValiditySeconds;
        }

        // A value that is not a positive number is discarded by the plugin in favour of
        // its default window, so the authored value would never take effect.
        if (validityRaw is not null && validitySeconds is null)
        {
            findings.Add(new LintFinding(LintSeverity.Error, "validity-not-a-number",
                $"Effect '{e.Id}' on transition '{t.Id}' has {ValiditySecondsParameter}='{validityRaw}', " +
                "which is not a positive whole number of seconds. The plugin parses it leniently and falls " +
                "back to its DEFAULT window, so the authored value would be silently discarded."));
            // Returning here skips the window-versus-wait comparison. With an unusable authored
            // value, the effective window is the plugin's default rather than anything authored,
            // so this single finding stands in for both checks.
            return;
        }

        // Without an authored window the default applies, longer when approvers are named.
        if (e.SuspendTimeout is { } wait)
        {
            // These are the plugin defaults the lint assumes when no window is authored: 604800s
            // when approvers are named, else 1800s. For example, approvers named with no
            // validitySeconds and a one-hour SuspendTimeout gives 604800s > 3600s, so a finding is
            // reported.
            var effectiveValiditySeconds = validitySeconds ?? (parse.Present
                ? 604800
                : 1800);
            // The comparison is strict, so a window exactly equal to the wait passes.
            if (TimeSpan.FromSeconds(effectiveValiditySeconds) > wait)
            {
                var asked = validityRaw is not null
                    ? $"asks for a {effectiveValiditySeconds}s approval window"
                    : $"gets the default {effectiveValiditySeconds}s approval window (it sets no {ValiditySecondsParameter})";

                findings.Add(new LintFinding(LintSeverity.Error, "validity-exceeds-wait",
                    $"Effect '{e.Id}' on transition '{t.Id}' {asked} but the case only waits " +
                    $"{(int)wait.TotalSeconds}s. The case would give up while the prompt is still live and " +
                    $"approvable — an approver would tap Approve, be told it worked, and nothing would move. " +
                    $"Either lengthen SuspendTimeout or set {ValiditySecondsParameter} to at most {(int)wait.TotalSeconds}."));
            }
        }
    }

    /// <summary>
    /// This is an iterative depth-first walk over both the normal and the failure arc of every
    /// transition, starting from the initial node. It returns every node id it touches, including
    /// ids that no node declares.
    /// </summary>
    private static HashSet<string> Reachable(WorkflowDefinition def)
    {
        // Exit arcs including the failure arc, which is itself a valid exit.
        var exits = def.Transitions
            .GroupBy(t => t.FromNodeId, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.SelectMany(t =>
                   t.OnFailureNodeId is null
                       ? new[] { t.ToNodeId }
                       : new[] { t.ToNodeId, t.OnFailureNodeId })
                      .ToList(),
                StringComparer.Ordinal);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        // The initial node counts as reachable itself, so a definition whose initial node is
        // terminal passes the reachability check.
        stack.Push(def.InitialNodeId);
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            // A node can be pushed once per incoming arc, and cycles are allowed. This Add makes
            // each node expand only once, so the walk ends on cyclic graphs.
            if (!seen.Add(id))
                continue;
            // A node with no outgoing transitions is a dead end here, not an error. Only the
            // absence of any reachable terminal is reported.
            if (exits.TryGetValue(id, out var outs))
                foreach (var next in outs) stack.Push(next);
        }

        return seen;
    }
}
