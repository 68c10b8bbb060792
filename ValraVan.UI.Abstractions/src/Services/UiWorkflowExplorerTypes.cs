using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// One token frame in the workflow tokens panel.
/// </summary>
public sealed record UiWorkflowToken(
    long TokenId,
    string Node,
    string Scope,
    bool Suspended,
    string? SuspendedRequestId,
    UiWorkflowWaitKind WaitKind = UiWorkflowWaitKind.Unknown);

/// <summary>
/// Detail payload for one workflow: metadata + tokens + participants.
/// </summary>
public sealed record UiWorkflowDetail(
    UiWorkflowRow Summary,
    IReadOnlyList<UiWorkflowToken> Tokens,
    IReadOnlyDictionary<string, string?> Participants);
