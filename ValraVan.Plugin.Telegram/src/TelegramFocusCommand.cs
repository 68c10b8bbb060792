using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// <c>/focus</c> — pin this conversation to a focus, or finish one.
/// </summary>
/// <remarks>
/// <para>
/// A focus is committed by the host behind a coordinator, and committing one that
/// an agent is still writing to would race it. <see cref="CommitAsync"/> therefore
/// checks the focus's cursors and refuses while any run is in flight.
/// </para>
/// <para>
/// The verb may arrive glued to a mention of the bot (<c>/focus@bot_name side_work</c>):
/// the mention is dropped and the slug is whatever follows it.
/// </para>
/// </remarks>
public sealed class TelegramFocusCommand
{
    private readonly IChannelFocusPin _pin;
    private readonly IFocusRegistry _registry;
    private readonly IFocusCursorStore _cursors;
    // The coordinator works on the request's database context, so each commit resolves it in a
    // scope of its own; this command is a singleton, like the webhook handler that holds it.
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<TelegramFocusCommand> _log;

    private const string Verb = "/focus";
    private const string CommitWord = "commit";
    private static readonly string[] ClearWords = ["default", "clear", "off", "none", "reset"];

    /// <summary>How many focuses the list shows. Telegram's comfortable button column.</summary>
    private const int MaxListed = 8;

    public TelegramFocusCommand(
        IChannelFocusPin pin,
        IFocusRegistry registry,
        IFocusCursorStore cursors,
        IServiceScopeFactory scopes,
        ILogger<TelegramFocusCommand> logger)
    {
        _pin = pin;
        _registry = registry;
        _cursors = cursors;
        _scopes = scopes;
        _log = logger;
    }

    /// <summary>
    /// Whether an inbound message is the <c>/focus</c> command — bare, or glued to
    /// a mention of this bot the way Telegram delivers it in a group.
    /// </summary>
    public static bool Matches(string text)
    {
        // Leading whitespace and any letter case are accepted, so " /FOCUS x" matches.
        var t = text.AsSpan().Trim();
        if (!t.StartsWith(Verb.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The next character must end the verb. Without this, "/focused" and a
        // user's free text that happens to begin with the verb would be hijacked.
        return t.Length == Verb.Length
               || t[Verb.Length] is ' ' or '\t' or '@';
    }

    /// <summary>
    /// Execute one <c>/focus</c> message. The answer is the reply text; for a bare
    /// <c>/focus</c> the offered names ride along so Telegram can present them as
    /// buttons.
    /// </summary>
    public async Task<FocusCommandResult> ExecuteAsync(
        string text, ScopeContext scope, string channel, CancellationToken ct = default)
    {
        var arg = ArgumentOf(text);

        if (arg.Length == 0)
        {
            return await ShowAsync(scope, channel, ct).ConfigureAwait(false);
        }

        // Clear words and "commit" are tested before any slug, so a focus with one of those names
        // cannot be pinned by typing it.
        if (ClearWords.Contains(arg, StringComparer.OrdinalIgnoreCase))
        {
            await _pin.ClearAsync(scope, channel, ct).ConfigureAwait(false);
            _log.LogInformation(
                "Focus pin cleared for channel {Channel}", channel);
            return Say("Focus pin cleared. This chat's work now goes to your default focus.");
        }

        if (string.Equals(arg, CommitWord, StringComparison.OrdinalIgnoreCase))
        {
            return await ProposeCommitAsync(scope, channel, ct).ConfigureAwait(false);
        }

        // Anything else is a slug to pin — after checking it is one this user can
        // actually see, so a typo or a guessed name gets a useful reply rather than
        // a pin that points at nowhere.
        if (!await _registry.IsVisibleTo(arg, scope, ct).ConfigureAwait(false))
        {
            // An unknown name is answered with the visible list, so the user can pick a valid one.
            var (visible, names) = await ListAsync(scope, ct).ConfigureAwait(false);
            return new FocusCommandResult(
                Escape($"No focus called \"{arg}\" is available to you.") + "\n\n" + visible,
                names);
        }

        return await PinAsync(scope, channel, arg, ct).ConfigureAwait(false);
    }

    public async Task<FocusCommandResult> PinAsync(
        ScopeContext scope, string channel, string slug, CancellationToken ct = default)
    {
        // Public so a button tap can call it directly; the list may have changed since the buttons
        // were sent, so visibility is checked again.
        if (!await _registry.IsVisibleTo(slug, scope, ct).ConfigureAwait(false))
        {
            return Say(
                $"\"{slug}\" is no longer available. Send /focus to see the current list.");
        }

        await _pin.SetAsync(scope, channel, slug, ct).ConfigureAwait(false);
        _log.LogInformation(
            "Focus pin set to {Focus} for channel {Channel}", slug, channel);

        return Say(
            $"Pinned. This chat's work is now filed in \"{slug}\".\n" +
            "Send /focus default to undo.");
    }

    private async Task<FocusCommandResult> ProposeCommitAsync(
        ScopeContext scope, string channel, CancellationToken ct)
    {
        // The slug read here becomes the third argument of the result below, so the confirmation
        // step knows which focus to commit.
        var current = await _pin.GetAsync(scope, channel, ct).ConfigureAwait(false);
        if (current is not { Length: > 0 })
        {
            return Say(
                "This chat is not pinned to a focus, so there is nothing to commit. " +
                "Send /focus to pin one first.");
        }

        if (!await _registry.IsVisibleTo(current, scope, ct).ConfigureAwait(false))
        {
            return Say(
                $"\"{current}\" is no longer available — it may already be committed. " +
                "Send /focus default to clear the pin.");
        }

        if (await HasActiveRunAsync(current, ct).ConfigureAwait(false))
        {
            return Say(
                $"An agent is still working in \"{current}\". " +
                "Wait for it to finish, then send /focus commit again.");
        }

        // The actual commit is irreversible, so it is never done on the same message
        // that asked for it — a mis-scrolled /focus commit should not be terminal.
        return new FocusCommandResult(
            Escape($"Commit \"{current}\"? This is irreversible — it snapshots the " +
                   "focus, lands its experiences and clears its working data.") +
            "\n" +
            Escape("This chat will go back to your default focus afterwards."),
            Array.Empty<string>(),
            current);
    }

    /// <summary>
    /// Commit an already-chosen focus.
    /// </summary>
    public async Task<FocusCommandResult> CommitAsync(
        ScopeContext scope, string channel, string slug, CancellationToken ct = default)
    {
        // The confirmation and the commit arrive on separate messages, so a run may have started
        // in between; the busy check is repeated here rather than trusted from ProposeCommitAsync.
        if (await HasActiveRunAsync(slug, ct).ConfigureAwait(false))
        {
            return Say(
                $"An agent started working in \"{slug}\" — nothing was committed. " +
                "Try again once it finishes.");
        }

        FocusCommitResult result;
        try
        {
            // With no user id, the request is attributed to "telegram".
            await using var commitScope = _scopes.CreateAsyncScope();
            result = await commitScope.ServiceProvider.GetRequiredService<IFocusCommitCoordinator>().CommitAsync(
                slug, new FocusCommitRequest(scope.UserId ?? "telegram"), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Focus commit failed for {Focus}", slug);
            return Say($"Could not commit \"{slug}\". Nothing was changed.");
        }

        if (!result.Success)
        {
            _log.LogWarning(
                "Focus commit refused for {Focus}: {Error}", slug, result.Error);
            return Say($"Could not commit \"{slug}\". Nothing was changed.");
        }

        // The pin is cleared only after a successful commit. A refused or failed commit leaves the
        // chat pinned to the same focus.
        await _pin.ClearAsync(scope, channel, ct).ConfigureAwait(false);
        _log.LogInformation(
            "Focus {Focus} committed from channel {Channel} (snapshot {Snapshot})",
            slug, channel, result.SnapshotId);

        return Say(
            $"Committed \"{slug}\" — {result.MemoriesPreserved} memory(s) kept, " +
            $"{result.ExperiencesLanded} experience(s) landed.\n" +
            "This chat is back on your default focus.");
    }

    /// <summary>
    /// Whether any agent recorded a live status against the focus — i.e. whether a run
    /// is in flight. A focus that has never been run against has no cursor at all
    /// and is therefore safe to commit.
    /// </summary>
    /// <remarks>
    /// A status of <c>Completed</c> or <c>Error</c> means the run has stopped;
    /// any other status is treated as live. If the cursors cannot be read, the
    /// focus is treated as busy.
    /// </remarks>
    private async Task<bool> HasActiveRunAsync(string slug, CancellationToken ct)
    {
        try
        {
            var all = await _cursors.GetAllCursorsAsync(slug, ct).ConfigureAwait(false);
            foreach (var doc in all.Values)
            {
                // A cursor that is not valid JSON throws here and lands in the catch below, so the
                // whole focus counts as busy.
                using var json = JsonDocument.Parse(doc, SafeJson.SafeDocumentOptions);
                // A cursor with no "status" property counts as stopped. A null status counts as
                // live, because it matches neither stopped word. A non-string status makes
                // GetString throw, which also counts as busy.
                if (json.RootElement.TryGetProperty("status", out var status)
                    && status.GetString() is var state
                    && !string.Equals(state, "Completed", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(state, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex,
                "Could not read cursors for {Focus}; treating it as busy", slug);
            // Failing closed: if the cursors cannot be read or parsed, the commit is refused
            // rather than risking a race with a live agent.
            return true;
        }
    }

    private async Task<FocusCommandResult> ShowAsync(
        ScopeContext scope, string channel, CancellationToken ct)
    {
        var current = await _pin.GetAsync(scope, channel, ct).ConfigureAwait(false);
        var (listText, choices) = await ListAsync(scope, ct).ConfigureAwait(false);

        // A pin whose slug is no longer visible is reported but not cleared here; routing falls
        // back to the default focus until the user re-pins.
        var header = current is { Length: > 0 }
            ? await _registry.IsVisibleTo(current, scope, ct).ConfigureAwait(false)
                ? Escape($"This chat is pinned to \"{current}\".") + "\n" +
                  Escape("Send /focus commit to finish it, or /focus default to unpin.")
                : Escape($"This chat is pinned to \"{current}\", which no longer " +
                         "exists — work is going to your default focus until you re-pin.")
            : Escape("This chat is not pinned — work goes to your default focus.");

        return new FocusCommandResult(header + "\n\n" + listText, choices);
    }

    /// <summary>
    /// The focuses this user may see, as reply text plus the buttonable names.
    /// </summary>
    /// <remarks>
    /// Capped at <see cref="MaxListed"/>: a registry grows with every project a
    /// user starts, and an unbounded button column is unusable. The remainder is
    /// reachable by name.
    /// </remarks>
    private async Task<(string Text, IReadOnlyList<string> Names)> ListAsync(
        ScopeContext scope, CancellationToken ct)
    {
        IReadOnlyList<string> slugs;
        try
        {
            slugs = await _registry.GetVisibleSlugs(scope, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the registry cannot be listed, the reply falls back to a usage hint with no
            // buttons instead of failing the whole command.
            _log.LogWarning(ex, "Could not list focuses for the /focus command");
            return (Escape("Send /focus <name> to pin one, or /focus default to clear."),
                Array.Empty<string>());
        }

        // Default focuses are filtered out before sorting and capping, so they never use up a
        // button slot. For example, 11 named focuses show 8, and the hint reports 3 more.
        var named = slugs
            .Where(s => !s.StartsWith("_default:", StringComparison.Ordinal))
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var shown = named.Take(MaxListed).ToArray();
        if (shown.Length == 0)
        {
            return (Escape("You have no other focuses to pin to yet."), Array.Empty<string>());
        }

        var hidden = named.Length - shown.Length;
        var text = Escape("Tap one to work in it:") +
                   (hidden > 0
                       ? "\n" + Escape($"(showing {shown.Length}; {hidden} more — /focus <name>)")
                       : string.Empty);

        return (text, shown);
    }

    /// <summary>
    /// The slug given after the verb, with any trailing <c>@botname</c> removed.
    /// </summary>
    /// <remarks>
    /// A mention glued to the verb (<c>/focus@bot_name x</c>) is dropped up to the
    /// first space or tab; what follows is the slug.
    /// </remarks>
    private static string ArgumentOf(string text)
    {
        // Slicing assumes the trimmed text starts with the verb, as Matches guarantees. Text
        // shorter than the verb would throw.
        var rest = text.Trim()[Verb.Length..];

        if (rest.StartsWith('@'))
        {
            // "/focus@bot_name" with nothing after the mention yields an empty argument, which
            // shows the list.
            var space = rest.IndexOfAny([' ', '\t']);
            rest = space < 0 ? string.Empty : rest[space..];
        }

        return rest.Trim();
    }

    private static FocusCommandResult Say(string plain) => new(Escape(plain), Array.Empty<string>());

    /// <summary>
    /// Escape prose for <c>ParseMode.MarkdownV2</c>.
    /// </summary>
    /// <remarks>
    /// Delegates to <see cref="TelegramMarkdown.EscapeV2"/>, the conformant pass
    /// over the MarkdownV2 character set.
    /// </remarks>
    private static string Escape(string s) => TelegramMarkdown.EscapeV2(s);
}
