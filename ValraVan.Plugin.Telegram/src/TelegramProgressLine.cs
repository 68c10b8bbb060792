using ValraVan.Application.Abstractions;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Renders a prompt's progress into the one short "Still working…" line edited into the reply
/// message. Pure presentation: it maps the bridge's progress event types (tool_start / tool_end /
/// thinking) to a terse line; tool names are trimmed and capped in length before they become a line.
///
/// Kept dependency-free (no logger/HTTP) so the rendering contract can be tested directly.
/// </summary>
public static class TelegramProgressLine
{
    private const int MaxLabel = 60;

    /// <summary>The line shown the instant a prompt is accepted, before any progress arrives.</summary>
    public static string Accepted() => "⚙️ Working on it…";

    /// <summary>Render one progress event into the working line.</summary>
    public static string Working(PromptProgress evt, long toolCount)
    {
        // Any other event type, including null, falls back to "working…".
        var phase = evt.EventType switch
        {
            "thinking" => "thinking…",
            "tool_start" => $"{Describe(evt.ToolName)}…",
            "tool_end" => $"{Describe(evt.ToolName)}",
            _ => "working…",
        };
        // Order the phase prefix ahead of the tool count so an operator glancing at the chat sees
        // the *current* activity first (not a stale tally) — the count is the trailing context.
        return toolCount > 0 ? $"⚙️ {phase}\n{toolCount} step(s) so far" : $"⚙️ {phase}";
    }

    /// <summary>
    /// The terminal line appended after the answer text — a compact step count, a calmer
    /// follow-up to the live "Still working…" line. It makes no model or provider claims.
    /// </summary>
    public static string Finished(bool succeeded, long toolCount)
    {
        var status = succeeded ? "✅" : "⚠️";
        // The step count is appended only when at least one tool ran.
        return toolCount > 0 ? $"{status} Done — {toolCount} step(s)" : $"{status} Done";
    }

    private static string Describe(string? toolName)
    {
        // Null or blank names render as "working", so tool_start shows "working…".
        if (string.IsNullOrWhiteSpace(toolName)) return "working";
        var trimmed = toolName.Trim();
        // Long names are cut to 57 characters plus "…", keeping labels at most 58 characters,
        // within MaxLabel.
        return trimmed.Length <= MaxLabel ? trimmed : trimmed[..(MaxLabel - 3)] + "…";
    }
}
