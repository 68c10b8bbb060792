using System;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// The Inbox *actions* (ACCEPT / DEFER / REJECT / RESOLVE) exposed as MCP
/// tools. The item <c>Id</c> is supplied by the caller (it comes
/// from <c>inbox.list</c>) — tools are pure transports (S20).
/// </summary>

/// <summary>Acknowledge an awaiting-gate item (Pending|Unread|Inbox\Approval -> Inbox\Files) — honest governed transition.</summary>
public record InboxAckRequest(string Id, string? Note = null);

/// <summary>Defer an awaiting-gate item until a UTC instant ("tomorrow", "Monday", or an ISO-8601 instant — resolved by the App layer, NOT the LLM).</summary>
public record InboxDeferRequest(string Id, string UntilUtc, string? Note = null);

/// <summary>Resolve an item as done (-> Inbox\Archive). "This task is done" invokes this — no per-phrase trigger rows.</summary>
public record InboxResolveRequest(string Id, string? Resolution = null, string? Note = null);

/// <summary>Reject / "not interested" an item — an explicit governed transition out of the queue (-> Inbox\Rejected). Defer is NOT reject; this is the explicit-judgement action.</summary>
public record InboxRejectRequest(string Id, string? Note = null);

/// <summary>The resulting item — id, current status, per-action flags.</summary>
public record InboxActResponse(
	string Id,
	string Action,
	string NewStatus,
	bool AlreadyInTargetStatus = false,   // idempotent: already resolved/rejected (no-op, not an error)
	DateTime? DeferredUntil = null);      // Some only for inbox.defer (status = Inbox, visible again at DeferredUntil)
