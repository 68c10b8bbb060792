/*
 * Checks the three definition linters together: the fork/join definition built by Base must raise
 * no finding at all. Each theory case changes that definition in one place and expects the named
 * rule code among the combined findings. Base accepts optional node and arc mappers, and an arc
 * mapper that returns null drops that arc. WithEffect appends an effect to one arc. LintAll
 * concatenates the findings of the vocabulary, gateway and action linters, so a case passes
 * whichever linter raises its code.
 */
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Workflow.Application;

public class WorkflowLintTests
{
    /// <summary>
    /// These are the status names the vocabulary linter checks against. The maps-to-status-unknown
    /// case sets Archived, which is outside this list.
    /// </summary>
    private static readonly string[] Vocabulary = ["Start", "A", "B", "Done"];

    /// <summary>
    /// This subprocess effect names a child definition key. It sits on the go arc, so the clean
    /// baseline already carries a subprocess effect.
    /// </summary>
    private static readonly WorkflowEffect Child = new("sub", WorkflowEffectKind.Subprocess, "", "",
        new Dictionary<string, string> { ["definitionKey"] = "child" });

    // A well-formed fork/join definition; each case below breaks one rule.
    private static WorkflowDefinition Base(Func<WorkflowNode, WorkflowNode>? node = null, Func<WorkflowTransition, WorkflowTransition?>? arc = null)
    {
        // The fork names join as its pair, and the join uses the All policy. Done is the only
        // terminal node, so clearing Terminal on every node leaves none.
        WorkflowNode[] nodes = [Node("Start"), Gateway("fork", GatewayType.Fork, pair: "join"), Node("A"), Node("B"),
            Gateway("join", GatewayType.Join, join: JoinPolicy.All), Node("Done", terminal: true)];
        // The go arc carries an op with a compensation name plus the child subprocess. The a arc's
        // guard reads amount, which the baseline must pass; the guard-var-undeclared case swaps it
        // for priority.
        WorkflowTransition[] arcs = [Arc("go", "Start", "fork", effects: [Op("open", "open", "close"), Child]),
            Arc("f1", "fork", "A"), Arc("f2", "fork", "B"), Arc("a", "A", "join", guard: "amount > 1"),
            Arc("b", "B", "join"), Arc("j", "join", "Done")];
        // When no mapper is given, the identity keeps items unchanged. OfType discards the nulls
        // an arc mapper returns, which is how fork-single-branch removes f2 and leaves the fork
        // with one outgoing arc.
        return Def("order", nodes.Select(node ?? (n => n)).ToList(), arcs.Select(arc ?? (t => t)).OfType<WorkflowTransition>().ToList());
    }

    /// <summary>
    /// The effect is appended rather than replacing the list, so the arc keeps its baseline effects
    /// and the new one comes last.
    /// </summary>
    private static WorkflowDefinition WithEffect(string arcId, WorkflowEffect effect, Func<WorkflowNode, WorkflowNode>? node = null) =>
        Base(node, t => t.Id == arcId ? t with { Effects = [.. t.Effects, effect] } : t);

    private static WorkflowNode Join(JoinPolicy policy, CancelPolicy? cancel) => Gateway("join", GatewayType.Join, join: policy, cancel: cancel);

    /// <summary>
    /// The action linter resolves against CrmActions with only crm installed. So mail:send names a
    /// plugin that is not installed, and ghost resolves to nothing.
    /// </summary>
    private static List<LintFinding> LintAll(WorkflowDefinition def) =>
    [
        .. WorkflowDefinitionLinter.Validate(def, Vocabulary),
        .. WorkflowDefinitionGatewayLinter.Validate(def),
        .. WorkflowDefinitionActionLinter.Validate(def, new CrmActions(), new HashSet<string> { "crm" }),
    ];

    [Fact]
    public void A_well_formed_fork_join_definition_raises_nothing() => Assert.Empty(LintAll(Base()));

    [Theory]
    [InlineData("no-terminal")]
    [InlineData("maps-to-status-unknown")]
    [InlineData("guard-var-undeclared")]
    [InlineData("compensation-on-non-plugin-op")]
    [InlineData("fork-single-branch")]
    [InlineData("quorum-threshold-missing")]
    [InlineData("suspend-in-gateway")]
    [InlineData("compensate-branch-no-compensation")]
    [InlineData("action-unresolved")]
    [InlineData("plugin-not-installed")]
    [InlineData("plugin-op-target-blank")]
    public void Each_rule_family_reports_its_finding(string code)
    {
        // Each arm differs from Base in exactly one place. The default arm covers
        // plugin-op-target-blank by blanking PluginName on an otherwise valid op.
        var def = code switch
        {
            "no-terminal" => Base(node: n => n with { Terminal = false }),
            "maps-to-status-unknown" => Base(node: n => n.Id == "Done" ? n with { MapsToStatus = "Archived" } : n),
            "guard-var-undeclared" => Base(arc: t => t.Id == "a" ? t with { Guard = "priority > 1" } : t),
            "compensation-on-non-plugin-op" => WithEffect("b", Op("hook", "hook", "unhook") with { Kind = WorkflowEffectKind.Webhook }),
            "fork-single-branch" => Base(arc: t => t.Id == "f2" ? null : t),
            "quorum-threshold-missing" => Base(node: n => n.Id == "join" ? Join(JoinPolicy.Quorum, CancelPolicy.Leave) : n),
            "suspend-in-gateway" => WithEffect("f1", Op("ask", "ask", suspend: true)),
            "compensate-branch-no-compensation" => WithEffect("a", Op("ship", "ship"), n => n.Id == "join" ? Join(JoinPolicy.All, CancelPolicy.Compensate) : n),
            "action-unresolved" => WithEffect("b", Op("x", "ghost")),
            "plugin-not-installed" => WithEffect("b", Op("mail", "send") with { ActionId = "mail:send" }),
            _ => WithEffect("b", Op("blank", "open") with { PluginName = "" }),
        };

        // This uses Contains rather than equality, because one mutation may raise further findings
        // besides the expected code.
        Assert.Contains(code, LintAll(def).Select(f => f.Code));
    }
}
