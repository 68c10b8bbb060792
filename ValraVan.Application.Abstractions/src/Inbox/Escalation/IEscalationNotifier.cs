/*
 * One notification channel, named by ChannelKey: it tells a user about an escalation and tells the
 * escalator when it closes, and each call returns a bool.
 */
namespace ValraVan.Application.Abstractions.Inbox.Escalation;

public interface IEscalationNotifier
{
    string ChannelKey { get; }

    Task<bool> NotifyEscalatedAsync(string tenantId, string userId, EscalationNotice notice, CancellationToken ct = default);
    Task<bool> NotifyEscalationClosedAsync(string tenantId, string escalatorUserId, EscalationClosedNotice notice, CancellationToken ct = default);
}
