namespace ValraVan.Plugin.Telegram;

/// <summary>
/// The inline-keyboard shape for choosing among sibling focuses, one entry per branch path.
/// <see cref="CommitTarget"/> optionally names the focus a picked branch should be merged into.
/// </summary>
public sealed record FocusPickerOptions(
    IReadOnlyList<string> Choices,
    string? CommitTarget = null);
