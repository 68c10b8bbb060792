using System;
using System.Collections.Generic;
using System.Linq;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application
{
    /// <summary>
    /// Load-time validation of gateway + fork/join placement in a <see cref="WorkflowDefinition"/>. A
    /// malformed gateway or a mis-wired fork/join is a developer mistake. If it reaches the runtime, a
    /// failed create/deploy becomes a crashed routing hop or a stranded token.
    /// <para>
    /// Pure and synchronous — no view evaluation, no I/O, no resolver.
    /// </para>
    /// <para>
    /// The rules enforced:
    /// <list type="bullet">
    /// <item>a gateway node carries its <see cref="WorkflowGateway"/> config;</item>
    /// <item>a gateway is never terminal and maps no status;</item>
    /// <item>a decision has at least one arc and a default (unguarded) arc;</item>
    /// <item>a fork splits into ≥2 bodiless arcs;</item>
    /// <item>a join has exactly one out-arc;</item>
    /// <item>a quorum join sets a threshold within its fork's branch count;</item>
    /// <item>a OneOf/Quorum join declares its loser-branch cancellation;</item>
    /// <item>a transition leaving a gateway carries no suspend effect, and a suspend effect is the last effect of its transition;</item>
    /// <item>every fork names exactly one join that all of the fork's branches forward-reach;</item>
    /// <item>an operation effect inside a Compensate join's parallel region declares a compensation.</item>
    /// </list>
    /// </para>
    /// </summary>
    public static class WorkflowDefinitionGatewayLinter
    {
        // ---- structural family -------------------------------------------------------------

        /// <summary>
        /// Lints <paramref name="def"/>'s gateway + fork/join placement. Pure and synchronous. Returns the
        /// findings in the order the rule families run. An empty list means the placement rules are
        /// satisfied.
        /// </summary>
        /// <param name="def">The workflow definition to lint.</param>
        /// <exception cref="ArgumentNullException"><paramref name="def"/> is <see langword="null"/>.</exception>
        public static IReadOnlyList<LintFinding> Validate(WorkflowDefinition def)
        {
            ArgumentNullException.ThrowIfNull(def);

            var findings = new List<LintFinding>();

            // The rule families run in this fixed order, which is the order of the findings
            // returned. Every family runs even after errors, so a single call reports all the
            // problems at once.
            GatewayNodeRules(def, findings);
            ForkJoinStructuralRules(def, findings);
            SuspendRules(def, findings);
            ForkJoinPairingRules(def, findings);

            return findings;
        }

        // ---- per-node gateway rules --------------------------------------------------------

        /// <summary>
        /// Every gateway node carries its sub-kind config, is not terminal and maps no status. A decision
        /// has at least one arc, and one of them is a default (unguarded) arc. These rules are per node and
        /// do no fork/join pairing.
        /// </summary>
        private static void GatewayNodeRules(WorkflowDefinition def, List<LintFinding> findings)
        {
            foreach (var node in def.Nodes)
            {
                if (!node.IsGateway)
                {
                    continue;
                }

                // A gateway node with no <see cref="WorkflowGateway"/> config is unroutable — the engine
                // throws on `gateway.Type`. The linter surfaces it at the boundary so a broken gateway
                // never reaches a running instance.
                if (node.Gateway is null)
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "gateway-config-missing",
                        $"Gateway node '{node.Id}' has NodeKind.Gateway but no WorkflowGateway config — the engine cannot route it (it throws)."));
                    // The config is absent, so the per-sub-kind rules below have nothing to read.
                    continue;
                }

                // A gateway is a non-resting pseudostate the engine routes THROUGH — it is never a
                // resting terminal and projects no status.
                if (node.Terminal)
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "gateway-terminal",
                        $"Gateway node '{node.Id}' is marked Terminal — a gateway is a non-resting pseudostate the engine routes THROUGH; it can never be a resting terminal."));
                }

                if (node.MapsToStatus is not null)
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "gateway-maps-status",
                        $"Gateway node '{node.Id}' declares MapsToStatus '{node.MapsToStatus}' — a gateway projects no status; only a resting State node maps to a status."));
                }

                // A decision with no out-arcs can never advance; a decision whose every arc is guarded has
                // no default arc and blocks with DECISION_NO_BRANCH when none of its guards holds.
                if (node.Gateway.Type == GatewayType.Decision)
                {
                    // A decision's default arc is any arc whose guard is null, empty or
                    // whitespace.
                    var outgoing = OutArcs(def, node.Id);
                    if (outgoing.Count == 0)
                    {
                        findings.Add(new LintFinding(
                            LintSeverity.Error,
                            "decision-no-arcs",
                            $"Decision gateway '{node.Id}' has no outgoing arcs — a token routed here can never leave."));
                    }
                    else if (!outgoing.Any(a => string.IsNullOrWhiteSpace(a.Guard)))
                    {
                        findings.Add(new LintFinding(
                            LintSeverity.Error,
                            "decision-no-default",
                            $"Decision gateway '{node.Id}' has no default (unguarded) arc — if no guard holds the token blocks with DECISION_NO_BRANCH."));
                    }
                }
            }
        }

        // ---- fork/join structural rules ----------------------------------------------------

        /// <summary>
        /// Every fork has ≥2 out-arcs, each bodiless. A guard or effect on a fork arc is dropped by the
        /// engine, so a branch can be stranded without notice. Every join has exactly one out-arc, because
        /// the engine fires it via <c>.Single()</c>. A quorum join sets a threshold. A OneOf/Quorum join
        /// declares its loser-branch cancellation.
        /// </summary>
        private static void ForkJoinStructuralRules(WorkflowDefinition def, List<LintFinding> findings)
        {
            foreach (var node in def.Nodes)
            {
                // Config-less gateways were already reported by GatewayNodeRules and are skipped
                // here to avoid a null dereference.
                if (!node.IsGateway || node.Gateway is null)
                {
                    continue;
                }

                var gateway = node.Gateway;
                var outgoing = OutArcs(def, node.Id);

                switch (gateway.Type)
                {
                    case GatewayType.Decision:
                        // Decision rules already ran in <see cref="GatewayNodeRules"/>; nothing more to do
                        // here. Fork/join are the structural cases.
                        break;

                    case GatewayType.Fork:
                        if (outgoing.Count < 2)
                        {
                            findings.Add(new LintFinding(
                                LintSeverity.Error,
                                "fork-single-branch",
                                $"Fork gateway '{node.Id}' has {outgoing.Count} outgoing arc(s) — a fork must split into at least two branches."));
                        }

                        // A fork's out-arcs are pure routing: the engine CLONES the whole token to each
                        // branch and SILENTLY DROPS any guard or effect on them. An effect on a fork arc
                        // therefore never runs, and no resolver error reports it.
                        foreach (var arc in outgoing)
                        {
                            // A whitespace-only guard counts as no guard, the same test that
                            // decides the default arc of a decision.
                            if (!string.IsNullOrWhiteSpace(arc.Guard) || arc.Effects.Count > 0)
                            {
                                findings.Add(new LintFinding(
                                    LintSeverity.Error,
                                    "fork-arc-has-body",
                                    $"Fork out-arc '{arc.Id}' carries a guard or effect — fork out-arcs are pure routing; the engine silently drops any guard/effect (WorkflowEngine.cs:562-565)."));
                            }
                        }

                        break;

                    case GatewayType.Join:
                        // A join with zero out-arcs is reported here too, not only one with
                        // several.
                        if (outgoing.Count != 1)
                        {
                            findings.Add(new LintFinding(
                                LintSeverity.Error,
                                "join-not-single-out",
                                $"Join gateway '{node.Id}' has {outgoing.Count} outgoing arcs — a join must have exactly one (the engine fires it via .Single(), WorkflowEngine.cs:640)."));
                        }

                        // Quorum requires a Threshold; OneOf and other policies ignore it here.
                        if (gateway.JoinPolicy == JoinPolicy.Quorum && gateway.Threshold is null)
                        {
                            findings.Add(new LintFinding(
                                LintSeverity.Error,
                                "quorum-threshold-missing",
                                $"Quorum join '{node.Id}' has no Threshold — the engine throws at fire time (WorkflowEngine.cs:607)."));
                        }

                        // OneOf/Quorum cancel the non-winning branches when the join fires; the linter does
                        // not guess the author's intent — they must declare Compensate or Leave.
                        if (gateway.JoinPolicy is (JoinPolicy.OneOf or JoinPolicy.Quorum))
                        {
                            if (gateway.CancelPolicy is null)
                            {
                                findings.Add(new LintFinding(
                                    LintSeverity.Error,
                                    "join-no-cancel-policy",
                                    $"{gateway.JoinPolicy} join '{node.Id}' has no CancelPolicy — a OneOf/Quorum join cancels loser branches and must declare Compensate or Leave."));
                            }
                        }

                        break;
                }
            }
        }

        // ---- suspend + effect rules --------------------------------------------------------

        /// <summary>
        /// A <c>SuspendUntilSignal</c> effect (a) on a transition leaving a gateway node is dead — the
        /// engine fail-closes <c>SUSPEND_IN_GATEWAY</c> and leaves an unresumable strand; and (b) when it
        /// is NOT the last effect, effects after it run on resume with a fresh compensation scope, so a
        /// pre-suspend effect is NOT rolled back if a post-resume effect fails.
        /// </summary>
        private static void SuspendRules(WorkflowDefinition def, List<LintFinding> findings)
        {
            // Ids are compared ordinally, so two ids that differ only in case are different nodes.
            var gatewayNodeIds = def.Nodes.Where(n => n.IsGateway)
                .Select(n => n.Id).ToHashSet(StringComparer.Ordinal);

            foreach (var t in def.Transitions)
            {
                // Rule 1: a transition leaving a gateway node with a SuspendUntilSignal effect — dead.
                if (gatewayNodeIds.Contains(t.FromNodeId) && t.Effects.Any(e => e.SuspendUntilSignal))
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "suspend-in-gateway",
                        $"Transition '{t.Id}' leaves gateway node '{t.FromNodeId}' and carries a SuspendUntilSignal effect — the engine fail-closes SUSPEND_IN_GATEWAY, leaving an unresumable strand."));
                }

                // Rule 2: a suspend-bearing effect that is not the last effect of its transition.
                var effects = t.Effects;
                // The loop stops one short of the end, so a suspend in the last position is
                // allowed. A transition with zero or one effect never enters the loop.
                for (var i = 0; i < effects.Count - 1; i++)
                {
                    if (effects[i].SuspendUntilSignal)
                    {
                        findings.Add(new LintFinding(
                            LintSeverity.Warning,
                            "suspend-not-last",
                            $"Transition '{t.Id}' has a SuspendUntilSignal effect that is not the last effect — effects after the suspend run on resume with a fresh compensation scope, so a pre-suspend effect is not rolled back if a post-resume effect fails ([I-1])."));
                        // At most one suspend-not-last warning is raised per transition, even when
                        // several non-final effects suspend.
                        break;
                    }
                }
            }
        }

        // ---- fork/join pairing rules -------------------------------------------------------

        /// <summary>
        /// Each Fork's <see cref="WorkflowGateway.PairId"/> must name a Join in the definition, and every
        /// branch of the fork must forward-reach that Join. Otherwise the token strands at runtime. Every
        /// Join is named by exactly one Fork. A quorum threshold lies within its fork's branch count. Every
        /// operation effect inside a <c>Compensate</c>-policy join's parallel region declares a
        /// compensation, so a cancelled loser branch can be rolled back.
        /// </summary>
        private static void ForkJoinPairingRules(WorkflowDefinition def, List<LintFinding> findings)
        {
            var forks = def.Nodes
                .Where(n => n.IsGateway && n.Gateway?.Type == GatewayType.Fork)
                .ToList();
            var joins = def.Nodes
                .Where(n => n.IsGateway && n.Gateway?.Type == GatewayType.Join)
                .ToList();

            // Pairing only starts once some fork names a PairId. If no fork names one, every
            // pairing rule is skipped, including the unbalanced-join and quorum-range checks.
            // Joins in that case raise no "not named by any Fork" finding.
            if (!forks.Any(f => !string.IsNullOrWhiteSpace(f.Gateway!.PairId)))
            {
                return;
            }

            var joinById = joins.Select(j => j.Id).ToHashSet(StringComparer.Ordinal);

            // Resolve every fork's pair target up-front so the "named by a Fork" map is computed once;
            // a per-fork rescan would be O(forks × joins).
            var namersByJoin = new Dictionary<string, List<WorkflowNode>>(StringComparer.Ordinal);
            foreach (var fork in forks)
            {
                var pair = fork.Gateway!.PairId;
                // A PairId that names a Decision or Fork node, or an id that does not exist, is
                // treated the same as no PairId.
                if (string.IsNullOrWhiteSpace(pair) || !joinById.Contains(pair))
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "fork-join-unbalanced",
                        $"Fork gateway '{fork.Id}' PairId '{pair ?? "(null)"}' does not name a Join node — a fork must name its matching join so its parallel region is balanced."));
                    // An unresolved fork is not added to namersByJoin, so reachability is never
                    // checked against a join id that does not exist.
                    continue;
                }

                // A join named by several forks collects all of them here, so the join loop below
                // can report every name.
                if (!namersByJoin.TryGetValue(pair, out var forksForJoin))
                {
                    namersByJoin[pair] = forksForJoin = new List<WorkflowNode>();
                }
                forksForJoin.Add(fork);

                // Every out-branch of the fork must forward-reach the fork's PairId join. A branch that
                // routes to a different join (or nowhere) never fires the fork's own join, and the runtime
                // strands its token.
                var everyBranchReachesJoin = EveryBranchReachesJoin(def, fork, pair);
                // The reachability check runs even when the join is also named by another fork, so
                // both findings can appear for the same fork.
                if (!everyBranchReachesJoin)
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "fork-join-unreachable-join",
                        $"Fork gateway '{fork.Id}' names Join '{pair}' via PairId, but not all of its branches forward-reach that Join — the runtime pairs by ScopePath, so the branches would strand at their real convergence point (or none)."));
                }
            }

            // A join named by no fork (or by several) is an unbalanced parallel region.
            foreach (var join in joins)
            {
                // When TryGetValue misses, it leaves forksNamingThisJoin null, and the ?? below
                // turns that into a count of 0.
                namersByJoin.TryGetValue(join.Id, out var forksNamingThisJoin);
                var namerCount = forksNamingThisJoin?.Count ?? 0;
                if (namerCount == 0)
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "fork-join-unbalanced",
                        $"Join gateway '{join.Id}' is not named by any Fork's PairId — every join must be paired with exactly one fork."));
                }
                else if (namerCount > 1)
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "fork-join-unbalanced",
                        $"Join gateway '{join.Id}' is named by {namerCount} Forks ({string.Join(", ", forksNamingThisJoin!.Select(f => f.Id))}) — a join must be paired with exactly one fork."));
                }
            }

            // (b) a Quorum join's threshold must fall in [1, N] where N is its fork's out-arc count (the
            // runtime can never fire a quorum that exceeds its branch count — a join that may "never" fire).
            foreach (var join in joins)
            {
                // This check is always false for nodes drawn from joins. It keeps the compiler's
                // null-state analysis satisfied for the Gateway accesses that follow.
                if (join.Gateway?.Type != GatewayType.Join)
                {
                    continue;
                }

                // A quorum with no Threshold was already reported as quorum-threshold-missing, so
                // this check runs only when a value is present. Example: a fork with 3 out-arcs
                // accepts thresholds 1, 2 or 3; 0 or 4 is reported.
                if (join.Gateway.JoinPolicy == JoinPolicy.Quorum && join.Gateway.Threshold is { } threshold)
                {
                    // The range is checked only when exactly one fork names this join and all its
                    // branches reach it. Otherwise the join already has an unbalanced or
                    // unreachable finding, and there is no single branch count to compare against.
                    var pairedFork = FindExactlyOnePairedFork(join, namersByJoin, def);
                    if (pairedFork is not null)
                    {
                        var forkBranchCount = OutArcs(def, pairedFork.Id).Count;
                        if (threshold < 1 || threshold > forkBranchCount)
                        {
                            findings.Add(new LintFinding(
                                LintSeverity.Error,
                                "quorum-exceeds-branches",
                                $"Quorum join '{join.Id}' Threshold {threshold} is outside its fork's branch count ({forkBranchCount}) — a quorum that exceeds the branch count can never fire."));
                        }
                    }
                }
            }

            // (c) [I-4] every Compensate-policy join must have an effect inside its parallel region that
            // declares a compensation — otherwise a cancelled loser branch cannot be rolled back.
            foreach (var join in joins)
            {
                if (join.Gateway?.Type != GatewayType.Join)
                {
                    continue;
                }

                if (join.Gateway.CancelPolicy == CancelPolicy.Compensate)
                {
                    var pairedFork = FindExactlyOnePairedFork(join, namersByJoin, def);
                    if (pairedFork is null)
                    {
                        continue;
                    }

                    // The region is worked out only for a well-paired fork and join, so a broken
                    // pairing adds no compensation warnings on top of its own error.
                    var region = ParallelRegionNodes(def, pairedFork.Id, join.Id);

                    foreach (var t in def.Transitions)
                    {
                        // An effect counts as inside the region when its transition starts at a
                        // region node. Arcs leaving the fork are never counted, because the fork
                        // is excluded from the region. The join's single out-arc is never counted
                        // either, because the join is excluded too.
                        if (!region.Contains(t.FromNodeId))
                        {
                            continue;
                        }
                        foreach (var effect in t.Effects)
                        {
                            // Only operation invocations need a compensation. Other effect kinds
                            // are not checked, whatever their CompensationOperationName holds.
                            if (effect.Kind == WorkflowEffectKind.PluginOp &&
                                string.IsNullOrWhiteSpace(effect.CompensationOperationName))
                            {
                                findings.Add(new LintFinding(
                                    LintSeverity.Warning,
                                    "compensate-branch-no-compensation",
                                    $"Effect '{effect.Id}' on transition '{t.Id}' runs inside the Compensate parallel region of join '{join.Id}' but declares no compensation — a cancelled loser branch cannot roll it back."));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the single fork that names <paramref name="join"/> via PairId and whose branches all
        /// forward-reach it, or <see langword="null"/> if zero or more than one fork names it, or the one
        /// that does has a branch that misses it.
        /// </summary>
        private static WorkflowNode? FindExactlyOnePairedFork(
            WorkflowNode join,
            Dictionary<string, List<WorkflowNode>> namersByJoin,
            WorkflowDefinition def)
        {
            if (!namersByJoin.TryGetValue(join.Id, out var namers) || namers.Count != 1 ||
                !EveryBranchReachesJoin(def, namers[0], join.Id))
            {
                return null;
            }
            return namers[0];
        }

        /// <summary>True when every out-arc of <paramref name="fork"/> forward-reaches <paramref name="joinId"/>.</summary>
        private static bool EveryBranchReachesJoin(WorkflowDefinition def, WorkflowNode fork, string joinId) =>
            OutArcs(def, fork.Id).All(arc =>
                Reach(def, new[] { arc.ToNodeId }, forwards: true).Contains(joinId));

        /// <summary>
        /// Returns the set of node ids strictly between a fork and its join — the forward closure of the
        /// fork's out-branches intersected with the backward closure of the join, excluding the fork and
        /// the join themselves.
        /// </summary>
        private static HashSet<string> ParallelRegionNodes(WorkflowDefinition def, string forkId, string joinId)
        {
            // Both directions of traversal run over every transition, not only those between gateways.
            var startNeighbours = OutArcs(def, forkId).Select(a => a.ToNodeId);
            // The forward set includes every node past the join as well. Intersecting it with the
            // nodes that can reach the join trims it to the nodes lying between the fork and the
            // join.
            var forward = Reach(def, startNeighbours, forwards: true);
            var backward = Reach(def, new[] { joinId }, forwards: false);
            forward.IntersectWith(backward);
            // The fork can end up in the intersection when a loop inside the region leads back to
            // it, so it is removed explicitly.
            forward.Remove(forkId);
            forward.Remove(joinId);
            return forward;
        }

        /// <summary>All arcs OUT of the node <paramref name="nodeId"/> (its outgoing-branch set).</summary>
        private static List<WorkflowTransition> OutArcs(WorkflowDefinition def, string nodeId) =>
            def.Transitions.Where(t => string.Equals(t.FromNodeId, nodeId, StringComparison.Ordinal)).ToList();

        /// <summary>Forward (or backward) reachability closure from <paramref name="seeds"/> over all transitions.</summary>
        private static HashSet<string> Reach(
            WorkflowDefinition def,
            IEnumerable<string> seeds,
            bool forwards)
        {
            // Build a once-per-call adjacency over all transitions (gateway OR not). The per-call build is
            // cheap relative to the size of a definition.
            var adjacency = def.Transitions
                .GroupBy(t => forwards ? t.FromNodeId : t.ToNodeId, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(t => forwards ? t.ToNodeId : t.FromNodeId).ToList(),
                    StringComparer.Ordinal);

            var visited = new HashSet<string>(StringComparer.Ordinal);
            // The stack is seeded with all start nodes, and the seeds themselves land in the
            // result. A node with no out-arcs, or an id with no transitions at all, is still
            // returned as reached.
            var stack = new Stack<string>(seeds);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // Visited-on-pop handles cycles and duplicate pushes, so a looping definition
                // still terminates.
                if (!visited.Add(node))
                {
                    continue;
                }

                // A node with no arcs in the chosen direction has no adjacency entry and simply
                // ends its path.
                if (adjacency.TryGetValue(node, out var next))
                {
                    foreach (var n in next)
                    {
                        stack.Push(n);
                    }
                }
            }

            return visited;
        }
    }
}
