/*
 * Carries one item's status change as an immutable record marked with the Event attribute; its
 * string members default to empty rather than null, and only CorrelationId and Note may be null.
 */
using System;
using Dispatch;

namespace ValraVan.Inbox.Contracts;

/// <summary>
/// Single event every source domain raises when an item's status
/// changes.
/// </summary>
[Event]
public record InboxItemStatusChanged
{
    public Guid               ItemId        { get; init; }
    public string             TenantId      { get; init; } = string.Empty;
    public string             Source        { get; init; } = string.Empty;
    public string             ContentType   { get; init; } = string.Empty;
    public string             OldStatus     { get; init; } = string.Empty;
    public string             NewStatus     { get; init; } = string.Empty;
    /// <summary>
    /// Set to the UTC time at construction whenever an initializer leaves it out.
    /// </summary>
    public DateTime           ChangedAt     { get; init; } = DateTime.UtcNow;
    public string             ChangedBy     { get; init; } = string.Empty;
    public string?            CorrelationId { get; init; }
    public string?            Note          { get; init; }
}
