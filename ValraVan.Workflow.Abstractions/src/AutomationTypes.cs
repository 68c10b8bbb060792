namespace ValraVan.Workflow.Abstractions;

/// <summary>Trigger = an event-stream filter. Kind is free text.</summary>
public sealed record AutomationTrigger(string Kind, string Filter);

/// <summary>Action = start a workflow instance. Participants map role -> identity.</summary>
public sealed record StartWorkflowAction(
    string DefinitionKey,
    IReadOnlyDictionary<string, string> Participants,
    IReadOnlyDictionary<string, string> StartInput,
    bool AdvanceOnStart = false);

/// <summary>A tenant-scoped, event-triggered rule that starts workflows.</summary>
public sealed record AutomationRule(
    string Id,
    string TenantId,
    bool Enabled,
    AutomationTrigger Trigger,
    IReadOnlyList<StartWorkflowAction> Actions);
