namespace ValraVan.Plugin.Telegram;

/// <summary>Short-lived store binding a sent picker message to its focus options, so the
/// callback that fires when a button is tapped knows which project each choice names.</summary>
public interface ITelegramFocusPicker
{
    /// <summary>
    /// Entries are keyed by the chat and message pair, so each sent picker message keeps its own
    /// options.
    /// </summary>
    Task SaveAsync(long chatId, long messageId, FocusPickerOptions options, CancellationToken ct = default);

    Task<FocusPickerOptions?> GetAsync(long chatId, long messageId, CancellationToken ct = default);

    /// <summary>
    /// Clearing an entry makes a later tap on that picker find no options when it looks them up.
    /// </summary>
    Task ClearAsync(long chatId, long messageId, CancellationToken ct = default);
}
