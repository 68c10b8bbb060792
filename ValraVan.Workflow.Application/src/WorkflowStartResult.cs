using ValraVan.SharedKernel;
using ValraVan.Workflow.Abstractions;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;
using Dispatch.IO.Saga;

namespace ValraVan.Workflow.Application;

/// <summary>Result of starting a workflow run. AlreadyExisted = idempotent re-delivery.</summary>
public sealed record WorkflowStartResult(
    string WorkflowId,
    int DefinitionVersion,
    bool AlreadyExisted,
    WorkflowAdvanceResult? Advance = null);
