/*
 * Bundles one workflow's summary with its token views and a string-to-string participants map.
 */
namespace ValraVan.Workflow.Abstractions;

public sealed record WorkflowDetail(
    WorkflowSummary                         Summary,
    IReadOnlyList<WorkflowTokenView>        Tokens,
    IReadOnlyDictionary<string, string>     Participants);
