/*
 * Builds colon-separated saga correlation ids. For makes the run id for one transition of one
 * token at a version, and ForStep and ForChild extend a run id with a step id. Invariant culture
 * keeps the numbers formatted the same whatever the thread culture is.
 */
using System;
using System.Globalization;

namespace ValraVan.Workflow.Abstractions;

/// <summary>Builds saga correlation ids: process:{caseId}:{transitionId}:v{version}:t{tokenId} for a case step.</summary>
public static class WorkflowSagaCorrelation
{
    public static string For(string caseId, string transitionId, long version, long tokenId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caseId);
        ArgumentException.ThrowIfNullOrWhiteSpace(transitionId);
        // Example: For("c1", "approve", 3, 7) gives "process:c1:approve:v3:t7".
        return string.Create(CultureInfo.InvariantCulture, $"process:{caseId}:{transitionId}:v{version}:t{tokenId}");
    }

    public static string ForStep(string runCorrelationId, string stepId, bool isCompensation = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runCorrelationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        // Example: a run id "r" and step "s" give "r:s", or "r:s:compensate" when isCompensation
        // is true.
        return isCompensation
            ? string.Create(CultureInfo.InvariantCulture, $"{runCorrelationId}:{stepId}:compensate")
            : string.Create(CultureInfo.InvariantCulture, $"{runCorrelationId}:{stepId}");
    }

    public static string ForChild(string runCorrelationId, string stepId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runCorrelationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);
        // A child id puts ":sub:" before the step id, so "r" and "s" give "r:sub:s", which differs
        // from the ForStep id "r:s".
        return string.Create(CultureInfo.InvariantCulture, $"{runCorrelationId}:sub:{stepId}");
    }
}
