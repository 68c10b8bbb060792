namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Offers inbox actions for the subject kinds a plugin supports.
/// </summary>
public interface IInboxActionProvider
{
    /// <summary>Key of the plugin providing the actions.</summary>
    string PluginKey { get; }

    /// <summary>Returns the offered actions for the given subject; an empty list offers none.</summary>
    IReadOnlyList<InboxOfferedAction> ActionsFor(InboxActionSubject subject);
}
