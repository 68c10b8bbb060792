namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// A plugin declares the native fields it can surface for a source (keyed by
/// <see cref="IInboxClassifier.Source"/>).
/// </summary>
public interface IInboxFieldSource
{
    /// <summary>
    /// Matches IInboxClassifier.Source for the same source.
    /// </summary>
    string Source { get; }
    IReadOnlyList<InboxFieldDescriptor> Fields { get; }
}
