/*
 * Declares one single-method handler contract per Ambient tool command. Each exposes HandleAsync,
 * returns its outcome wrapped in the shared kernel Result type rather than a bare value, and takes
 * an optional CancellationToken that defaults to none. None of the interfaces references another.
 * Several of them share request or response types, so changing one of those types affects every
 * handler that uses it.
 */
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public interface IActionsCommandHandler
{
    Task<Result<ActionsListResponse>> HandleAsync(ActionsListRequest request, CancellationToken ct = default);
}

public interface IAgentPoolCommandHandler
{
    /// <summary>
    /// Unlike its siblings, the success payload is typed only as object, so callers get no
    /// compile-time shape and must know or check the concrete type at run time.
    /// </summary>
    Task<Result<object>> HandleAsync(AgentPoolRequest request, CancellationToken ct = default);
}

public interface IAutomationRuleDeleteCommandHandler
{
    Task<Result<AutomationRuleDeleteResponse>> HandleAsync(AutomationRuleDeleteRequest request, CancellationToken ct = default);
}

public interface IAutomationRuleListCommandHandler
{
    /// <summary>
    /// Takes no request at all, so this contract gives the listing no filter or paging input, only
    /// the cancellation token.
    /// </summary>
    Task<Result<AutomationRuleListResponse>> HandleAsync(CancellationToken ct = default);
}

public interface IAutomationRulePlatformEnableCommandHandler
{
    Task<Result<AutomationRulePlatformEnableResponse>> HandleAsync(AutomationRulePlatformEnableRequest request, CancellationToken ct = default);
}

public interface IAutomationRuleUpsertCommandHandler
{
    Task<Result<AutomationRuleUpsertResponse>> HandleAsync(AutomationRuleUpsertRequest request, CancellationToken ct = default);
}

public interface ICollectiveOpApproveCommandHandler
{
    Task<Result<CollectiveOpApproveResponse>> HandleAsync(CollectiveOpApproveRequest request, CancellationToken ct = default);
}

public interface ICollectiveOpCloseCommandHandler
{
    Task<Result<CollectiveOpCloseResponse>> HandleAsync(CollectiveOpCloseRequest request, CancellationToken ct = default);
}

public interface ICollectiveOpLaunchCommandHandler
{
    Task<Result<CollectiveOpLaunchResponse>> HandleAsync(CollectiveOpLaunchRequest request, CancellationToken ct = default);
}

public interface ICollectiveOpReElectCommandHandler
{
    Task<Result<CollectiveOpReElectResponse>> HandleAsync(CollectiveOpReElectRequest request, CancellationToken ct = default);
}

public interface ICollectiveOpStatusCommandHandler
{
    Task<Result<CollectiveOpStatusResponse>> HandleAsync(CollectiveOpStatusRequest request, CancellationToken ct = default);
}

public interface IFocusCacheCommandHandler
{
    Task<Result<FocusCacheResponse>> HandleAsync(FocusCacheRequest request, CancellationToken ct = default);
}

public interface IFocusChainCommandHandler
{
    Task<Result<FocusChainResponse>> HandleAsync(FocusChainRequest request, CancellationToken ct = default);
}

public interface IFocusCommitCommandHandler
{
    Task<Result<FocusCommitToolResponse>> HandleAsync(FocusCommitToolRequest request, CancellationToken ct = default);
}

public interface IFocusMemoryCommandHandler
{
    Task<Result<FocusMemoryResponse>> HandleAsync(FocusMemoryRequest request, CancellationToken ct = default);
}

public interface IInboxAckCommandHandler
{
    /// <summary>
    /// The token parameter is named cancellationToken here but ct in many other handlers, so a
    /// caller passing it by name must use the spelling of the specific interface. Ack, Defer,
    /// Reject and Resolve all return InboxActResponse, so that one type must carry whatever each of
    /// the four actions reports.
    /// </summary>
    Task<Result<InboxActResponse>> HandleAsync(InboxAckRequest request, CancellationToken cancellationToken = default);
}

public interface IInboxDeferCommandHandler
{
    Task<Result<InboxActResponse>> HandleAsync(InboxDeferRequest request, CancellationToken cancellationToken = default);
}

public interface IInboxGetCommandHandler
{
    Task<Result<InboxGetResponse>> HandleAsync(InboxGetRequest request, CancellationToken cancellationToken = default);
}

public interface IInboxListCommandHandler
{
    Task<Result<InboxListResponse>> HandleAsync(InboxListRequest request, CancellationToken cancellationToken = default);
}

public interface IInboxRejectCommandHandler
{
    Task<Result<InboxActResponse>> HandleAsync(InboxRejectRequest request, CancellationToken cancellationToken = default);
}

public interface IInboxResolveCommandHandler
{
    Task<Result<InboxActResponse>> HandleAsync(InboxResolveRequest request, CancellationToken cancellationToken = default);
}

public interface IInboxTimelineCommandHandler
{
    Task<Result<InboxTimelineResponse>> HandleAsync(InboxTimelineRequest request, CancellationToken cancellationToken = default);
}

public interface ILifecycleFireCommandHandler
{
    Task<Result<LifecycleFireResponse>> HandleAsync(LifecycleFireRequest request, CancellationToken ct = default);
}

public interface ILifecycleSchemeGetCommandHandler
{
    /// <summary>
    /// Returns a view type directly as the success value instead of a type with a Response suffix
    /// like its neighbours.
    /// </summary>
    Task<Result<LifecycleSchemeView>> HandleAsync(LifecycleSchemeGetRequest request, CancellationToken ct = default);
}

public interface ILifecycleSchemePublishCommandHandler
{
    Task<Result<LifecycleSchemePublishResponse>> HandleAsync(LifecycleSchemePublishRequest request, CancellationToken ct = default);
}

public interface IProjectDetectCommandHandler
{
    Task<Result<ProjectDetectResponse>> HandleAsync(ProjectDetectRequest request, CancellationToken cancellationToken = default);
}

public interface IValidationRuleDryRunCommandHandler
{
    Task<Result<ValidationRuleDryRunResponse>> HandleAsync(ValidationRuleDryRunRequest request, CancellationToken ct = default);
}

public interface IValidationRuleListCommandHandler
{
    Task<Result<ValidationRuleListResponse>> HandleAsync(ValidationRuleListRequest request, CancellationToken ct = default);
}

public interface IValidationRulePromoteCommandHandler
{
    /// <summary>
    /// Promote and Retire both take ValidationRuleCodeRequest and both reuse
    /// ValidationRulePublishResponse from the publish handler, so altering either type touches all
    /// three of these rule handlers.
    /// </summary>
    Task<Result<ValidationRulePublishResponse>> HandleAsync(ValidationRuleCodeRequest request, CancellationToken ct = default);
}

public interface IValidationRulePublishCommandHandler
{
    Task<Result<ValidationRulePublishResponse>> HandleAsync(ValidationRulePublishRequest request, CancellationToken ct = default);
}

public interface IValidationRuleRetireCommandHandler
{
    /// <summary>
    /// Same signature as the promote handler, so the two contracts are told apart only by interface
    /// type when resolved.
    /// </summary>
    Task<Result<ValidationRulePublishResponse>> HandleAsync(ValidationRuleCodeRequest request, CancellationToken ct = default);
}

public interface IVersionMajorBumpCommandHandler
{
    Task<Result<VersionMajorBumpResponse>> HandleAsync(VersionMajorBumpRequest request, CancellationToken cancellationToken = default);
}

public interface IVersionPolicyGetCommandHandler
{
    /// <summary>
    /// Get and Set share VersionPolicyResponse, so a change to that type affects both the read and
    /// the write path.
    /// </summary>
    Task<Result<VersionPolicyResponse>> HandleAsync(VersionPolicyGetRequest request, CancellationToken cancellationToken = default);
}

public interface IVersionPolicySetCommandHandler
{
    Task<Result<VersionPolicyResponse>> HandleAsync(VersionPolicySetRequest request, CancellationToken cancellationToken = default);
}

public interface IVersionPublishCommandHandler
{
    /// <summary>
    /// Publish and Spawn share VersionActionResponse as their success type.
    /// </summary>
    Task<Result<VersionActionResponse>> HandleAsync(VersionPublishRequest request, CancellationToken cancellationToken = default);
}

public interface IVersionSpawnCommandHandler
{
    Task<Result<VersionActionResponse>> HandleAsync(VersionSpawnRequest request, CancellationToken cancellationToken = default);
}

public interface IVersionStatusCommandHandler
{
    Task<Result<VersionStatusResponse>> HandleAsync(VersionStatusRequest request, CancellationToken cancellationToken = default);
}

public interface IWorkflowDefinitionGetCommandHandler
{
    Task<Result<WorkflowDefinitionGetResponse>> HandleAsync(WorkflowDefinitionGetRequest request, CancellationToken ct = default);
}

public interface IWorkflowDefinitionListCommandHandler
{
    /// <summary>
    /// Like the automation-rule list, this list handler takes no request and so has no filter
    /// input.
    /// </summary>
    Task<Result<WorkflowDefinitionListResponse>> HandleAsync(CancellationToken ct = default);
}

public interface IWorkflowDefinitionPublishCommandHandler
{
    Task<Result<WorkflowDefinitionPublishResponse>> HandleAsync(WorkflowDefinitionPublishRequest request, CancellationToken ct = default);
}

public interface IWorkflowDefinitionRetireCommandHandler
{
    Task<Result<WorkflowDefinitionRetireResponse>> HandleAsync(WorkflowDefinitionRetireRequest request, CancellationToken ct = default);
}

public interface IWorkflowGetCommandHandler
{
    Task<Result<WorkflowGetResponse>> HandleAsync(WorkflowGetRequest request, CancellationToken ct = default);
}

public interface IWorkflowListCommandHandler
{
    Task<Result<WorkflowListResponse>> HandleAsync(WorkflowListRequest request, CancellationToken ct = default);
}

public interface IWorkflowRebuildCommandHandler
{
    /// <summary>
    /// The rebuild takes no request, so its scope is not set by the caller through this contract.
    /// </summary>
    Task<Result<WorkflowRebuildResponse>> HandleAsync(CancellationToken ct = default);
}

public interface IWorkflowStartCommandHandler
{
    /// <summary>
    /// This is the only handler here whose request type carries a Dto suffix; the others use plain
    /// Request names.
    /// </summary>
    Task<Result<WorkflowStartResponse>> HandleAsync(WorkflowStartRequestDto request, CancellationToken ct = default);
}
