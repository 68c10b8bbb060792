/*
 * Tests ApproverTargets. It parses a JSON array of "Type:value" tokens into typed approver targets
 * and reports each token it rejects. It also encodes targets back to text and lists problems found
 * in an approval step's parameters.
 */
using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Tests.SharedKernel;

public class ApproverTargetsTests
{
    [Theory]
    [InlineData("[\"Role:reviewer\",\"group:/ops\",\"Role:reviewer\"]", true, 2, 0)]
    [InlineData("[\"Role:reviewer\",\"Rol:x\"]", true, 1, 1)]
    [InlineData("[\"DocumentOwner:x\"]", false, 0, 1)]
    [InlineData("[]", false, 0, 0)]
    [InlineData(" ", false, 0, 1)]
    [InlineData("not json", false, 0, 1)]
    public void Parse_keeps_good_targets_once_and_names_every_rejected_token(string authored, bool usable, int targets, int rejected)
    {
        var parsed = ApproverTargets.Parse(authored);

        Assert.True(parsed.Present);
        Assert.Equal(usable, parsed.IsUsable);
        Assert.Equal(targets, parsed.Targets.Count);
        Assert.Equal(rejected, parsed.Rejected.Count);
    }

    [Fact]
    public void Groups_are_normalised_and_encode_parses_back()
    {
        var parsed = ApproverTargets.Parse("[\"Group:/ops\",\"UserId:a:b\"]");

        // The leading slash of a group path is dropped, turning /ops into ops.
        Assert.Equal(new ApproverTarget(ApproverTargetType.Group, "ops"), parsed.Targets[0]);
        // Only the first colon splits type from value, so later colons stay in the value.
        Assert.Equal("a:b", parsed.Targets[1].Value);
        Assert.Equal(parsed.Targets, ApproverTargets.Parse(ApproverTargets.Encode(parsed.Targets)).Targets);
        // Null input is the one case reported as not present.
        Assert.False(ApproverTargets.Parse(null!).Present);
    }

    [Fact]
    public void Parameter_problems_report_misspelling_templating_and_self_approval_without_approvers()
    {
        // Capitalised "Approvers" is flagged as misspelled. Its targets are then not read, so
        // self-approval is also flagged as having no approvers, and the codes come in that order.
        var codes = ApproverTargets.ParameterProblems(new Dictionary<string, string>
        {
            ["Approvers"] = "[\"Role:{{x}}\"]",
            ["selfApproval"] = "true",
        }).Select(p => p.Code).ToList();

        Assert.Equal([ApproverTargets.MisspelledCode, ApproverTargets.SelfApprovalWithoutApproversCode], codes);
        // Spelled correctly, a templated value such as {{x}} is reported with its own code.
        Assert.Contains(ApproverTargets.TemplatedCode,
            ApproverTargets.ParameterProblems(new Dictionary<string, string> { ["approvers"] = "[\"Role:{{x}}\"]" }).Select(p => p.Code));
    }
}
