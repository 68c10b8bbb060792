using ValraVan.Plugin.Abstractions.Storage;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Telegram.Internal;

/// <summary>
/// Keeps this plugin's own bookkeeping on the identity a user's Telegram binding lives under —
/// the seat-installation identity migration's hook for it.
/// </summary>
/// <remarks>
/// API installations key their in-process Telegram bindings by user identity: the registry the
/// per-install poll loop walks, and the chat-id index behind the bind-commands dispatcher.
/// When the install's identity is replaced those entries still name the old identity, so the
/// periodic poll resolves settings under the new identity and never finds the binding again.
/// This mover re-keys the durable <see cref="ITelegramBindingStore"/> records and the poll
/// targets onto the current identity.
/// </remarks>
public sealed class TelegramBindingIdentityMover : IPluginUserStorageMover
{
    private readonly ITelegramBindingStore _bindings;
    private readonly TelegramPollTargets _pollTargets;
    private readonly ILogger<TelegramBindingIdentityMover> _logger;

    public TelegramBindingIdentityMover(
        ITelegramBindingStore bindings,
        TelegramPollTargets pollTargets,
        ILogger<TelegramBindingIdentityMover> logger)
    {
        _bindings = bindings;
        _pollTargets = pollTargets;
        _logger = logger;
    }

    /// <inheritdoc />
    public string PluginKey => "telegram";

    /// <inheritdoc />
    public async Task<int> MoveAsync(
        IReadOnlyCollection<string> previousUserIds, string userId, string tenantId,
        CancellationToken cancellationToken = default)
    {
        // With no previous identities nothing can be stale, so the store scan is skipped entirely
        // and zero bindings are reported as moved.
        if (previousUserIds.Count == 0)
        {
            return 0;
        }

        // Scanning the full store once is cheaper than a per-previous-id probe — a tenant holds
        // a handful of Telegram bindings.
        var stale = new List<TelegramBinding>();
        var seen = 0;
        await foreach (var binding in _bindings.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            seen++;
            // Matching is ordinal on user id and tenant, so only a binding under a previous id in
            // the tenant being migrated is collected.
            if (previousUserIds.Contains(binding.UserId, StringComparer.Ordinal)
                && string.Equals(binding.TenantId, tenantId, StringComparison.Ordinal))
            {
                stale.Add(binding);
            }
        }

        _logger.LogInformation(
            "Telegram identity move: the binding store returned {Seen} record(s).", seen);
        _logger.LogDebug(
            "Telegram identity move: {Stale} of the bindings this store returned name a previous " +
            "identity ({Previous}).",
            stale.Count, string.Join(", ", previousUserIds));

        var moved = 0;
        foreach (var binding in stale)
        {
            // Only a binding under the wrong identity moves — one already sitting under the
            // user's current identity needs nothing.
            if (string.Equals(binding.UserId, userId, StringComparison.Ordinal)
                && string.Equals(binding.TenantId, tenantId, StringComparison.Ordinal))
            {
                continue;
            }

            // The slot at the current identity may already hold this binding — but it may hold
            // another chat's, and stepping that one aside would silently re-point this tenant's
            // traffic.
            var resident = await _bindings.GetAsync(userId, tenantId, cancellationToken)
                .ConfigureAwait(false);
            // A resident holding the same chat id falls through and is rewritten from the stale
            // record, which leaves one binding for that chat under the current identity.
            if (resident is not null && resident.ChatId != binding.ChatId)
            {
                _logger.LogWarning(
                    "A different Telegram chat is already bound to the current identity, so the " +
                    "binding left under {PreviousUserId} was not moved. Unbind and re-bind if the " +
                    "wrong chat is receiving messages.",
                    binding.UserId);
                continue;
            }

            // Remove runs before save, so a failure between the two leaves the binding absent
            // rather than duplicated; the chat then has to bind again.
            await _bindings.RemoveAsync(binding.UserId, binding.TenantId, cancellationToken)
                .ConfigureAwait(false);
            // The new record keeps the original BoundAt, so status still reports when the chat was
            // first bound rather than when it was moved.
            await _bindings.SaveAsync(new TelegramBinding
            {
                UserId = userId,
                TenantId = tenantId,
                ChatId = binding.ChatId,
                Username = binding.Username,
                BoundAt = binding.BoundAt,
            }, cancellationToken).ConfigureAwait(false);

            // The poll target is re-keyed only after the durable record moves, so the poll loop
            // never targets an identity that has no binding behind it.
            _pollTargets.Remove(binding.UserId, binding.TenantId);
            // The handle passed here is empty because the poll target's handle serves only as a
            // label.
            _pollTargets.Add(userId, tenantId, string.Empty);
            moved++;

            _logger.LogInformation(
                "Moved the Telegram binding for chat {ChatId} onto this instance's current identity.",
                binding.ChatId);
        }

        // The count excludes bindings skipped because they already sat under the current identity
        // or because another chat held the slot.
        return moved;
    }
}
