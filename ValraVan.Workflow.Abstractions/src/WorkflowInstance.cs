/*
 * Holds the event-sourced state of one workflow case as a marking of tokens that sit on nodes,
 * move along edges, fork into scoped branches, join back into one token or get cancelled. Each
 * public command checks its arguments against the current marking and then raises an event. Apply
 * is the only place that writes the marking and the side lookups. Commands reach it by raising
 * events, and FromHistory reaches it by loading a stored history. Token ids come from a private
 * counter that Apply pushes past every id it sees. Separate lookups track applied plugin effects,
 * suspensions, resume outcomes and the expected branch count for each fork scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValraVan.Entities.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.Workflow.Abstractions;

public sealed class WorkflowInstance : AggregateRoot
{
    public string DefinitionKey { get; private set; } = string.Empty;
    public int DefinitionVersion { get; private set; }
    public string? DefinitionScope { get; private set; }

    public IReadOnlyDictionary<string, string> Participants => _participants;

    // The token marking.
    public IReadOnlyCollection<Token> Marking => _marking;

    public IReadOnlyDictionary<string, string> StartInput => _startInput;

    /// <summary>
    /// Returns a fresh empty list for a token with no applied actions, so callers never get null;
    /// only plugin-op effects are recorded here.
    /// </summary>
    public IReadOnlyList<(string Node, string EffectId, string CorrelationId)> AppliedEffectsFor(TokenId tokenId) =>
        _appliedByToken.TryGetValue(tokenId, out var list)
            ? list
            : new List<(string, string, string)>();

    /// <summary>
    /// Returns the number of child nodes of the split that opened this scope, or null if no split
    /// has opened it.
    /// </summary>
    public int? ExpectedBranchCount(ScopePath branchScope) =>
        _expectedByScope.TryGetValue(branchScope, out var count) ? count : null;

    /// <summary>
    /// Null means the token is not waiting. A TokenSuspended sets the entry, and both TokenResumed
    /// and TokenCancelled remove it.
    /// </summary>
    public Suspension? SuspensionFor(TokenId tokenId) =>
        _suspendedByToken.TryGetValue(tokenId, out var suspension) ? suspension : null;

    public IReadOnlyCollection<TokenId> SuspendedTokens => _suspendedByToken.Keys;

    /// <summary>
    /// The outcome outlives the suspension it ended. Each later TokenResumed for the same token
    /// overwrites it, and cancelling the token does not remove it.
    /// </summary>
    public (ResumeDecision Decision, ResumeWaitKind WaitKind)? ResumeOutcomeFor(TokenId tokenId) =>
        _resumeOutcomeByToken.TryGetValue(tokenId, out var outcome) ? outcome : null;

    public bool Failed { get; private set; }
    public bool Completed { get; private set; }
    public string? FailureReason { get; private set; }

    private readonly List<Token> _marking = new();
    private readonly Dictionary<string, string> _participants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _startInput = new(StringComparer.Ordinal);
    private readonly Dictionary<TokenId, List<(string Node, string EffectId, string CorrelationId)>> _appliedByToken = new();
    private readonly Dictionary<ScopePath, int> _expectedByScope = new();
    private readonly Dictionary<TokenId, Suspension> _suspendedByToken = new();
    private readonly Dictionary<TokenId, (ResumeDecision, ResumeWaitKind)> _resumeOutcomeByToken = new();
    /// <summary>
    /// The next id to mint. WorkflowStarted resets it to the successor of the initial token's id,
    /// and split and join events move it past any id they carry.
    /// </summary>
    private long _nextTokenId = TokenId.First.Value;

    /// <summary>
    /// The constructor is private, so instances only come from Start or FromHistory.
    /// </summary>
    private WorkflowInstance() { }

    // Start a new case. startInput carries named inputs for the case.
    public static WorkflowInstance Start(
        string caseId,
        string definitionKey,
        int version,
        IReadOnlyDictionary<string, string> participants,
        string initialNode,
        IReadOnlyDictionary<string, string> startInput,
        string? definitionScope = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caseId);
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(initialNode);
        ArgumentNullException.ThrowIfNull(participants);
        ArgumentNullException.ThrowIfNull(startInput);

        // Id is assigned here rather than in Apply, so later commands can stamp it on the events
        // they raise.
        var instance = new WorkflowInstance { Id = caseId };
        // The first token always gets TokenId.First and sits in the root scope.
        var initialToken = new Token(TokenId.First, initialNode, ScopePath.Root);
        instance.RaiseEvent(new WorkflowStarted(caseId, definitionKey, version, participants, initialToken, startInput, definitionScope));
        return instance;
    }

    // Record an attempt then its outcome.
    public void RecordEffectAttempted(
        TokenId tokenId, string node, string effectId, WorkflowEffectKind kind, string correlationId) =>
        RaiseEvent(new EffectAttempted(Id, tokenId, node, effectId, kind, correlationId));

    public void RecordEffectApplied(
        TokenId tokenId, string node, string effectId, WorkflowEffectKind kind, string correlationId) =>
        RaiseEvent(new EffectApplied(Id, tokenId, node, effectId, kind, correlationId));

    public void RecordEffectFailed(
        TokenId tokenId,
        string node,
        string effectId,
        WorkflowEffectKind kind,
        string correlationId,
        string errorCode,
        string errorMessage) =>
        RaiseEvent(new EffectFailed(Id, tokenId, node, effectId, kind, correlationId, errorCode, errorMessage));

    /// <summary>
    /// When applied, this replaces any earlier suspension recorded for the same token.
    /// </summary>
    public void RecordTokenSuspended(TokenId tokenId, string node, string transitionId, int effectIndex, string requestId) =>
        RaiseEvent(new TokenSuspended(Id, tokenId, node, transitionId, effectIndex, requestId));

    public void RecordTokenResumed(
        TokenId tokenId,
        string node,
        ResumeDecision decision,
        ResumeWaitKind waitKind = ResumeWaitKind.Unspecified) =>
        RaiseEvent(new TokenResumed(Id, tokenId, node, decision, waitKind));

    // Move one token along the edge to toNode.
    public void MoveToken(
        TokenId tokenId,
        string toNode,
        string transitionId,
        EntityActor actor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toNode);

        // The token must exist before the event is raised. During replay, Apply silently ignores
        // an unknown id instead.
        var token = _marking.FirstOrDefault(t => t.Id == tokenId)
                    ?? throw new InvalidOperationException($"No token '{tokenId.Value}' in the marking.");
        // The event records the token's current node as the from-node, read before the move takes
        // effect.
        RaiseEvent(new TokenMoved(Id, tokenId, token.Node, toNode, transitionId, actor));
    }

    // Fork
    public IReadOnlyList<TokenId> SplitToken(
        TokenId parentTokenId, IReadOnlyList<string> childNodes, string gatewayNode, string branchScopeKey)
    {
        ArgumentNullException.ThrowIfNull(childNodes);
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayNode);
        ArgumentException.ThrowIfNullOrWhiteSpace(branchScopeKey);
        if (childNodes.Count == 0)
            throw new ArgumentException("A fork needs at least one branch.", nameof(childNodes));
        if (_marking.All(t => t.Id != parentTokenId))
            throw new InvalidOperationException($"No token '{parentTokenId.Value}' in the marking to split.");

        // The new ids continue the instance's counter — deterministic on replay.
        var childIds = new List<TokenId>(childNodes.Count);
        // The ids are previewed from the counter without changing it; the counter only advances
        // when TokenSplit is applied. Example: with the counter at 5 and three child nodes, the
        // children get ids 5, 6 and 7, and applying the event leaves the counter at 8.
        for (var i = 0; i < childNodes.Count; i++)
            childIds.Add(new TokenId(_nextTokenId + i));

        RaiseEvent(new TokenSplit(Id, parentTokenId, childIds, childNodes, gatewayNode, branchScopeKey));
        return childIds;
    }

    // Join.
    public TokenId JoinTokens(
        IReadOnlyList<TokenId> consumedTokenIds, string joinNode, ScopePath survivorScope)
    {
        ArgumentNullException.ThrowIfNull(consumedTokenIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(joinNode);
        ArgumentNullException.ThrowIfNull(survivorScope);
        if (consumedTokenIds.Count == 0)
            throw new ArgumentException("A join needs at least one arrival.", nameof(consumedTokenIds));
        // Every consumed id must be in the marking. The list is not checked for duplicates.
        foreach (var id in consumedTokenIds)
            if (_marking.All(t => t.Id != id))
                throw new InvalidOperationException($"No token '{id.Value}' in the marking to join.");

        // Joins consume many and mint ONE — the survivor id is the instance's next.
        var survivorId = new TokenId(_nextTokenId);
        // The survivor takes the counter's current value, for example 8 after the split above. The
        // counter moves to 9 only when TokensJoined is applied.
        RaiseEvent(new TokensJoined(Id, consumedTokenIds, survivorId, joinNode, survivorScope));
        return survivorId;
    }

    // Cancel an inflight token — it leaves the marking.
    public void CancelToken(TokenId tokenId, string reason)
    {
        if (_marking.All(t => t.Id != tokenId))
            throw new InvalidOperationException($"No token '{tokenId.Value}' in the marking to cancel.");

        RaiseEvent(new TokenCancelled(Id, tokenId, reason));
    }

    public void RecordCompensated(string effectId, string correlationId) =>
        RaiseEvent(new EffectCompensated(Id, effectId, correlationId));

    public void RecordCompensationFailed(string effectId, string correlationId, string errorMessage) =>
        RaiseEvent(new CompensationFailed(Id, effectId, correlationId, errorMessage));

    /// <summary>
    /// This raises an event on every call, whatever the case's state, and the reason from the last
    /// applied event wins.
    /// </summary>
    public void Fail(string reason) => RaiseEvent(new WorkflowFailed(Id, reason));

    // Mark the case complete. A failed case stays failed.
    public void Complete()
    {
        // Calling this again after completion does nothing, and so does calling it on a failed
        // case.
        if (Completed || Failed) return;
        RaiseEvent(new WorkflowCompleted(Id));
    }

    public static WorkflowInstance FromHistory(string caseId, IEnumerable<IDomainEvent> events)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caseId);
        // The sequence is materialised once because it is read for Count and by index before being
        // loaded.
        var history = events as IReadOnlyList<IDomainEvent> ?? events.ToList();
        var instance = new WorkflowInstance { Id = caseId };
        // CreatedAt comes from the first event's time. An empty history falls back to the current
        // UTC time.
        instance.CreatedAt = history.Count > 0 ? history[0].OccurredAt : DateTime.UtcNow;
        instance.LoadFromHistory(history);
        return instance;
    }

    protected override void Apply(IDomainEvent domainEvent)
    {
        switch (domainEvent)
        {
            case WorkflowStarted e:
                DefinitionKey = e.DefinitionKey;
                DefinitionVersion = e.DefinitionVersion;
                DefinitionScope = e.DefinitionScope;
                // Entries are copied into ordinal dictionaries, so key lookups are case-sensitive.
                foreach (var (key, value) in e.Participants) _participants[key] = value;
                foreach (var (key, value) in e.StartInput) _startInput[key] = value;
                _marking.Add(e.InitialToken);
                // The counter restarts just after the initial token's id.
                _nextTokenId = e.InitialToken.Id.Next().Value;
                break;

            case TokenMoved e:
                var moved = _marking.FindIndex(t => t.Id == e.TokenId);
                // Token is a record. The with expression swaps in a copy that has the new node and
                // keeps its Id and Scope at the same index. Unknown ids are ignored.
                if (moved >= 0) _marking[moved] = _marking[moved] with { Node = e.ToNode };
                break;

            case TokenSplit e:
                var parent = _marking.FirstOrDefault(t => t.Id == e.ParentTokenId);
                if (parent is not null)
                {
                    _marking.Remove(parent);
                    // All children share one scope, one level deeper than the parent's and keyed
                    // by BranchScopeKey.
                    var branchScope = parent.Scope.Push(e.BranchScopeKey);
                    for (var i = 0; i < e.ChildTokenIds.Count; i++)
                        _marking.Add(new Token(e.ChildTokenIds[i], e.ChildNodes[i], branchScope));
                    // This overwrites any earlier count stored for the same scope path.
                    _expectedByScope[branchScope] = e.ChildNodes.Count;
                }

                // Advance the minting counter on both paths so ids stay unique on replay.
                foreach (var childId in e.ChildTokenIds)
                    if (childId.Value >= _nextTokenId) _nextTokenId = childId.Value + 1;
                break;

            case TokensJoined e:
                foreach (var consumed in e.ConsumedTokenIds)
                {
                    var at = _marking.FindIndex(t => t.Id == consumed);
                    // Consumed ids that are not in the marking are skipped, but the survivor is
                    // still added.
                    if (at >= 0) _marking.RemoveAt(at);
                }
                _marking.Add(new Token(e.SurvivorTokenId, e.JoinNode, e.SurvivorScope));
                // The counter only moves forward, so replaying an older survivor id never lowers
                // it.
                if (e.SurvivorTokenId.Value >= _nextTokenId) _nextTokenId = e.SurvivorTokenId.Value + 1;
                break;

            case TokenCancelled e:
                var cancelled = _marking.FindIndex(t => t.Id == e.TokenId);
                if (cancelled >= 0) _marking.RemoveAt(cancelled);
                // Cancelling also drops any pending suspension. The token's applied effects and
                // resume outcome are kept.
                _suspendedByToken.Remove(e.TokenId);
                break;

            case WorkflowFailed e:
                Failed = true;
                FailureReason = e.Reason;
                break;

            case WorkflowCompleted:
                Completed = true;
                break;

            // Only plugin-op effects count as applied; other kinds fall through the switch and leave
            // no state.
            case EffectApplied e when e.Kind == WorkflowEffectKind.PluginOp:
                // Each token's list is created on its first applied plugin effect.
                // AppliedEffectsFor returns this same list.
                if (!_appliedByToken.TryGetValue(e.TokenId, out var applied))
                    _appliedByToken[e.TokenId] = applied = new List<(string, string, string)>();
                applied.Add((e.Node, e.EffectId, e.CorrelationId));
                break;

            case TokenSuspended e:
                _suspendedByToken[e.TokenId] = new Suspension(e.Node, e.TransitionId, e.EffectIndex, e.RequestId);
                break;

            case TokenResumed e:
                _suspendedByToken.Remove(e.TokenId);
                // The resume clears the suspension and stores the decision with its wait kind.
                _resumeOutcomeByToken[e.TokenId] = (e.Decision, e.WaitKind);
                break;
        }
    }
}
