namespace ValraVan.Workflow.Abstractions;

using System.Collections.Generic;
using ValraVan.Entities.Abstractions;
using ValraVan.SharedKernel;

/// <summary>
/// Base for workflow lifecycle domain events. Every workflow event carries
/// the structured workflow identity so stream projectors can bind physical
/// streams and fingerprint comparison can skip lifecycle metadata.
/// </summary>
public abstract class WorkflowEvent(string WorkflowId) : DomainEvent
{
    /// <summary>
    /// The setter is private so only BindStream can rebind the id after construction.
    /// </summary>
    public string WorkflowId { get; private set; } = WorkflowId;

    /// <summary>
    /// Rebinds the event to a physical stream id; blank ids throw and leave the current id
    /// unchanged.
    /// </summary>
    public void BindStream(string workflowId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowId);
        WorkflowId = workflowId;
    }
}

/// <summary>
/// Published by the lifecycle manager when a new workflow instance is started
/// and an initial token is placed on the start node.
/// </summary>
public sealed class WorkflowStarted(
    string WorkflowId,
    string DefinitionKey,
    int DefinitionVersion,
    IReadOnlyDictionary<string, string> Participants,
    Token InitialToken,
    IReadOnlyDictionary<string, string> StartInput,
    string? DefinitionScope = null) : WorkflowEvent(WorkflowId)
{
    public string DefinitionKey { get; } = DefinitionKey;

    public int DefinitionVersion { get; } = DefinitionVersion;

    /// <summary>
    /// Null when the start event does not record the scope the definition was resolved from.
    /// </summary>
    public string? DefinitionScope { get; } = DefinitionScope;

    public IReadOnlyDictionary<string, string> Participants { get; } = Participants;

    public Token InitialToken { get; } = InitialToken;

    public IReadOnlyDictionary<string, string> StartInput { get; } = StartInput;
}

/// <summary>
/// Published when a transition consumes a token from <see cref="FromNode"/>
/// and places a new token in <see cref="ToNode"/>.
/// </summary>
public sealed class TokenMoved(
    string WorkflowId,
    TokenId TokenId,
    string FromNode,
    string ToNode,
    string TransitionId,
    EntityActor Actor) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string FromNode { get; } = FromNode;

    public string ToNode { get; } = ToNode;

    public string TransitionId { get; } = TransitionId;

    public EntityActor Actor { get; } = Actor;
}

/// <summary>
/// Published before a side effect is dispatched through the outbox.
/// </summary>
public sealed class EffectAttempted(
    string WorkflowId,
    TokenId TokenId,
    string Node,
    string EffectId,
    WorkflowEffectKind Kind,
    string CorrelationId) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string Node { get; } = Node;

    public string EffectId { get; } = EffectId;

    public WorkflowEffectKind Kind { get; } = Kind;

    public string CorrelationId { get; } = CorrelationId;
}

/// <summary>
/// Published after a side effect completes successfully via the outbox.
/// </summary>
public sealed class EffectApplied(
    string WorkflowId,
    TokenId TokenId,
    string Node,
    string EffectId,
    WorkflowEffectKind Kind,
    string CorrelationId) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string Node { get; } = Node;

    public string EffectId { get; } = EffectId;

    public WorkflowEffectKind Kind { get; } = Kind;

    public string CorrelationId { get; } = CorrelationId;
}

/// <summary>
/// Published when a side effect fails after exhausting retry attempts.
/// </summary>
public sealed class EffectFailed(
    string WorkflowId,
    TokenId TokenId,
    string Node,
    string EffectId,
    WorkflowEffectKind Kind,
    string CorrelationId,
    string ErrorCode,
    string ErrorMessage) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string Node { get; } = Node;

    public string EffectId { get; } = EffectId;

    public WorkflowEffectKind Kind { get; } = Kind;

    public string CorrelationId { get; } = CorrelationId;

    public string ErrorCode { get; } = ErrorCode;

    public string ErrorMessage { get; } = ErrorMessage;
}

/// <summary>
/// Published after an outbox-applied effect has been compensated through the
/// configured provider-specific compensation handler.
/// </summary>
public sealed class EffectCompensated(
    string WorkflowId,
    string EffectId,
    string CorrelationId) : WorkflowEvent(WorkflowId)
{
    public string EffectId { get; } = EffectId;

    public string CorrelationId { get; } = CorrelationId;
}

/// <summary>
/// Published when a compensation handler itself fails. Compensation failure
/// remains visible in the case trail instead of being hidden by saga cleanup.
/// </summary>
public sealed class CompensationFailed(
    string WorkflowId,
    string EffectId,
    string CorrelationId,
    string ErrorMessage) : WorkflowEvent(WorkflowId)
{
    public string EffectId { get; } = EffectId;

    public string CorrelationId { get; } = CorrelationId;

    public string ErrorMessage { get; } = ErrorMessage;
}

/// <summary>
/// Published when a transition faults a token (on-error path or terminal state
/// without a custom guard/action pair).
/// </summary>
public sealed class WorkflowFailed(
    string WorkflowId,
    string Reason) : WorkflowEvent(WorkflowId)
{
    public string Reason { get; } = Reason;
}

/// <summary>
/// Published when a fork transition consumes a parent token and creates N
/// child tokens, each placed in a distinct branch node. The
/// <see cref="BranchScopeKey"/> is unique per fork instance and is stored on
/// every child token so the join transition can correlate all N back together.
/// </summary>
public sealed class TokenSplit(
    string WorkflowId,
    TokenId ParentTokenId,
    IReadOnlyList<TokenId> ChildTokenIds,
    IReadOnlyList<string> ChildNodes,
    string GatewayNode,
    string BranchScopeKey) : WorkflowEvent(WorkflowId)
{
    public TokenId ParentTokenId { get; } = ParentTokenId;

    /// <summary>
    /// Index-aligned with ChildNodes: child i is placed in ChildNodes[i].
    /// </summary>
    public IReadOnlyList<TokenId> ChildTokenIds { get; } = ChildTokenIds;

    public IReadOnlyList<string> ChildNodes { get; } = ChildNodes;

    public string GatewayNode { get; } = GatewayNode;

    /// <summary>
    /// Every child carries this key, so the join can count exactly this fork's N tokens and ignore
    /// tokens from other forks.
    /// </summary>
    public string BranchScopeKey { get; } = BranchScopeKey;
}

/// <summary>
/// Published when a join transition consumes N branch tokens (matched by
/// <see cref="GuardKind.JoinsOnScopeKey"/>) and places a single survivor
/// token in the join node. The survivor's scope is promoted so post-join
/// arcs see the gateway scope rather than the abandoned branch scope.
/// </summary>
public sealed class TokensJoined(
    string WorkflowId,
    IReadOnlyList<TokenId> ConsumedTokenIds,
    TokenId SurvivorTokenId,
    string JoinNode,
    ScopePath SurvivorScope) : WorkflowEvent(WorkflowId)
{
    public IReadOnlyList<TokenId> ConsumedTokenIds { get; } = ConsumedTokenIds;

    public TokenId SurvivorTokenId { get; } = SurvivorTokenId;

    public string JoinNode { get; } = JoinNode;

    /// <summary>
    /// The survivor takes the gateway scope rather than a branch scope, so arcs after the join
    /// evaluate as if the fork never nested.
    /// </summary>
    public ScopePath SurvivorScope { get; } = SurvivorScope;
}

/// <summary>
/// Published when a token is terminated without reaching a terminal state,
/// used by join patterns (Stage 6) to retire losing branches.
/// </summary>
public sealed class TokenCancelled(
    string WorkflowId,
    TokenId TokenId,
    string Reason) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string Reason { get; } = Reason;
}

/// <summary>
/// Published when a case token reaches a terminal state and the workflow is
/// considered complete.
/// </summary>
public sealed class WorkflowCompleted(string WorkflowId) : WorkflowEvent(WorkflowId);

/// <summary>
/// Published when a transition blocks at an external wait state. The token
/// has already transitioned and is now in the wait target node.
/// </summary>
public sealed class TokenSuspended(
    string WorkflowId,
    TokenId TokenId,
    string Node,
    string TransitionId,
    int EffectIndex,
    string RequestId) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string Node { get; } = Node;

    public string TransitionId { get; } = TransitionId;

    /// <summary>
    /// Position of the suspending effect in the transition's effect list, so resumption continues
    /// from that effect.
    /// </summary>
    public int EffectIndex { get; } = EffectIndex;

    public string RequestId { get; } = RequestId;
}

/// <summary>
/// Published when an external resume decision matches a token suspended on the
/// requested wait kind. If the decision declares
/// <see cref="ResumeDecision.TargetTransitionId"/> and that transition is not
/// enabled, the authority emits this event (token still suspended) plus
/// <see cref="WorkflowFailed"/>.
/// </summary>
public sealed class TokenResumed(
    string WorkflowId,
    TokenId TokenId,
    string Node,
    ResumeDecision Decision,
    ResumeWaitKind WaitKind = ResumeWaitKind.Unspecified) : WorkflowEvent(WorkflowId)
{
    public TokenId TokenId { get; } = TokenId;

    public string Node { get; } = Node;

    public ResumeDecision Decision { get; } = Decision;

    /// <summary>
    /// Defaults to Unspecified when the resume does not state which kind of wait it matched.
    /// </summary>
    public ResumeWaitKind WaitKind { get; } = WaitKind;
}
