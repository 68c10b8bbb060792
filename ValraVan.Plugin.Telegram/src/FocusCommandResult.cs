namespace ValraVan.Plugin.Telegram;

/// <summary>
/// The outcome of handling one natural-language <c>focus</c> command: the reply text, the choices offered
/// and, when the user confirms, which focus to commit.
/// </summary>
public sealed record FocusCommandResult(
    string Text,
    IReadOnlyList<string> Choices,
    string? ConfirmCommitFocus = null);
