namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Classifies a content type to its final stored behavior WITHOUT deciding handling
/// (routing to agent/data list vs the user event list happens downstream of this at
/// tenant-settings-inbox's query layer, not at write time).
/// </summary>
public interface IInboxEventSignificanceClassifier
{
    /// <summary>
    /// Source and tenant may be null, so a classification is still produced from the content type
    /// alone.
    /// </summary>
    InboxEventBehavior Classify(string contentType, string? source, string? tenantId);
}
