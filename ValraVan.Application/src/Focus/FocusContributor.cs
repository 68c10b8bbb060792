using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Focus;

/// <summary>
/// Default <see cref="IFocusContributor"/> — records a caller's finding into a focus's
/// <see cref="IFocusMemoryStore"/> (a non-canonical working-memory side-channel, distinct from
/// ValraVan's own canonical domain memory system — see the interface's class-level note).
/// That's a deliberate fit for append-shaped, corroborated facts — a derived signal, a flag,
/// an event annotation — and a deliberate mismatch for single-valued or contested facts, which a
/// caller (not this) routes to a different mechanism: a direct write for a single-valued fact, or
/// a proposal (via <see cref="IInboxProducer"/>, consent-gated) for a contested one.
/// </summary>
/// <remarks>
/// OSS ValraVan stays SaaS-clean (no tenant identity, no roles) — the caller decides which
/// focus a "subject" resolves to upstream (for a SaaS product, its own configured mapping from a
/// narrow/service identity to that user's default focus key); ValraVan only ever sees the
/// resulting focus key. When the focus key is null (no focus could be resolved),
/// this records nothing and returns false rather than guessing — matching the interface's
/// ordinary-decline contract.
/// </remarks>
public sealed class FocusContributor : IFocusContributor
{
    private readonly IFocusMemoryStore _memory;
    private readonly ILogger<FocusContributor> _logger;

    public FocusContributor(IFocusMemoryStore memory, ILogger<FocusContributor> logger)
    {
        _memory = memory;
        _logger = logger;
    }

    public async Task<bool> ContributeAsync(
        ScopeContext onBehalfOfScope,
        string? focusKey,
        string content,
        string? category,
        CancellationToken ct = default)
    {
        // Blank content is declined before the focus key is even looked at.
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(focusKey))
        {
            _logger.LogWarning(
                "FocusContributor called with no focus for subject {UserId} from {Actor} — nothing recorded",
                onBehalfOfScope.UserId, onBehalfOfScope.EffectiveActor);
            return false;
        }

        try
        {
            // Id and CreatedAt are not set here. AppendAsync creates the focus if it does not
            // exist.
            await _memory.AppendAsync(focusKey, new FocusMemoryEntry
            {
                Content = content,
                Category = category,
                ProducedBy = onBehalfOfScope.EffectiveActor
            }, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "FocusContributor failed to record contribution for subject {UserId} from {Actor} into {Focus}",
                onBehalfOfScope.UserId, onBehalfOfScope.EffectiveActor, focusKey);
            return false;
        }
    }
}
