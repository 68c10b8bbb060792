using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Applies tenant-authored routing rules to an inbox item draft before persistence.
/// This is deliberately not the heartbeat pipeline: rules decide recipients,
/// priority and channel masks; heartbeat remains responsible for urgency/topology correlation.
/// </summary>
public interface IInboxRuleEngine
{
    /// <summary>
    /// The rule engine returns a possibly altered draft for the given tenant. Rules set recipients,
    /// priority and channels, but not urgency.
    /// </summary>
    InboxItemDraft Apply(InboxItemDraft draft, string tenantId);
}
