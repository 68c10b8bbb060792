/*
 * Acts on a pending focus-promotion suggestion, which is found in the inbox by its cluster
 * signature, in one of three ways: it promotes the cluster's member memories into a newly created
 * focus, attaches them to an existing focus, or ignores the cluster. Each public method builds a
 * fresh scope from the current identity. Promote and attach resolve the suggestion row and its
 * members from the default focus, and copy member content into the target. All three then record
 * the signature in the ignore store and acknowledge the inbox row. Results come back as a string:
 * null on success, otherwise a reason or the caught exception's message, which is logged rather
 * than rethrown.
 */
using System.Text;
using System.Text.Json;

using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side promotion engine. Converts a hygiene cluster into a durable
/// <c>mem.focus.&lt;slug&gt;</c> — named or attached — and acts on the suggestion row.
/// </summary>
public sealed class ServerDefaultFocusPromotionService : IUiDefaultFocusPromotionService
{
    /// <summary>
    /// Together with the signature, used as the correlation key, this content type picks out the
    /// suggestion row in every inbox lookup in this class.
    /// </summary>
    private const string SuggestionContentType = "focus.promotion_suggestion";

    private readonly IIdentityContext _identity;
    private readonly IDefaultFocusHygieneIgnoreStore _ignoreStore;
    private readonly IFocusRepository _focusRepository;
    private readonly IFocusMemoryStore _memoryStore;
    private readonly IFocusRegistry _focusRegistry;
    private readonly IDefaultFocusProvider _defaultFocusProvider;
    /// <summary>
    /// The producer only finds row ids by correlation; the inbox service loads and acknowledges
    /// rows within a scope.
    /// </summary>
    private readonly IInboxProducer _inboxProducer;
    private readonly IInboxService _inbox;
    private readonly ILogger<ServerDefaultFocusPromotionService> _logger;

    public ServerDefaultFocusPromotionService(
        IIdentityContext identity,
        IDefaultFocusHygieneIgnoreStore ignoreStore,
        IFocusRepository focusRepository,
        IFocusMemoryStore memoryStore,
        IFocusRegistry focusRegistry,
        IDefaultFocusProvider defaultFocusProvider,
        IInboxProducer inboxProducer,
        IInboxService inbox,
        ILogger<ServerDefaultFocusPromotionService> logger)
    {
        _identity = identity;
        _ignoreStore = ignoreStore;
        _focusRepository = focusRepository;
        _memoryStore = memoryStore;
        _focusRegistry = focusRegistry;
        _defaultFocusProvider = defaultFocusProvider;
        _inboxProducer = inboxProducer;
        _inbox = inbox;
        _logger = logger;
    }

    /// <summary>
    /// The steps run in a fixed order: save the aggregate, register its slug in the scope, copy the
    /// members, ignore the signature, then acknowledge the row.
    /// </summary>
    public async Task<string?> PromoteAsync(string signature, string? suggestedNameOverride = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return "missing signature";
        }

        var scope = MakeScope();
        try
        {
            var resolved = await ResolveClusterAsync(scope, signature, ct).ConfigureAwait(false);
            if (resolved is null)
            {
                return "suggestion not found";
            }
            var (rowId, members, payloadName) = resolved.Value;

            // Name precedence: a trimmed override, then the trimmed payload name, then the
            // fallback "Promoted focus". For example, an override of "  Trip plans " becomes "Trip
            // plans", and a null override with an empty payload name becomes "Promoted focus".
            var name = !string.IsNullOrWhiteSpace(suggestedNameOverride)
                ? suggestedNameOverride!.Trim()
                : (string.IsNullOrWhiteSpace(payloadName) ? "Promoted focus" : payloadName.Trim());
            // For example, name "Trip plans" with signature "hygiene-AB12CD34EF" gives the slug
            // "trip-plans-ab12cd34".
            var newSlug = BuildSlug(name, signature);

            // A brand-new focus: create the aggregate, register it, then copy the members in.
            var focus = Focus.Create(newSlug, name, scope.UserId, scope.TenantId);
            await _focusRepository.SaveAsync(focus, ct).ConfigureAwait(false);
            await _focusRegistry.RegisterAsync(newSlug, scope, ct).ConfigureAwait(false);
            await AppendMembersAsync(newSlug, members, ct).ConfigureAwait(false);

            // The signature is stored for this tenant and storage user key with a null TTL, while
            // IgnoreAsync passes its caller's TTL through instead.
            await _ignoreStore.IgnoreAsync(scope.TenantId, scope.StorageUserKey, signature, null, ct).ConfigureAwait(false);
            await ClearSuggestionRowAsync(scope, rowId, signature, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "focus-promotion: promoted cluster {Sig} → new focus '{Slug}' ({Name}) with {Members} members for tenant {Tenant}",
                signature, newSlug, name, members.Count, scope.TenantId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "focus-promotion: failed to promote cluster {Sig}", signature);
            // The exception message becomes the error string, because null is reserved for
            // success.
            return ex.Message;
        }
    }

    /// <summary>
    /// The target is validated before the cluster is resolved: it must not be reserved or the
    /// default focus, must be visible in the registry, must load from the repository, and must not
    /// be Committed or Dismissed. A rejected target therefore leaves the suggestion row and ignore
    /// store untouched.
    /// </summary>
    public async Task<string?> AttachAsync(string signature, string focusKey, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return "missing signature";
        }
        if (string.IsNullOrWhiteSpace(focusKey))
        {
            return "missing target focus";
        }

        var scope = MakeScope();
        try
        {
            // Members are read from the default focus's storage slug, so attaching to that same
            // slug would copy memories back into their source. The comparison is ordinal, so case
            // matters.
            if (ReservedFocusSlugs.IsReserved(focusKey)
                || string.Equals(focusKey, _defaultFocusProvider.GetStorageSlug(scope), StringComparison.Ordinal))
            {
                return "cannot attach to a reserved or the default focus";
            }

            // Visibility is checked before loading, so a focus outside the caller's scope reports
            // the same message as one that does not exist.
            if (!await _focusRegistry.IsVisibleTo(focusKey, scope, ct).ConfigureAwait(false))
            {
                return "target focus not found";
            }
            var target = await _focusRepository.LoadAsync(focusKey, ct).ConfigureAwait(false);
            if (target is null)
            {
                return "target focus not found";
            }
            if (target.Status is FocusStatus.Committed or FocusStatus.Dismissed)
            {
                return "cannot attach to a committed or dismissed focus";
            }

            var resolved = await ResolveClusterAsync(scope, signature, ct).ConfigureAwait(false);
            if (resolved is null)
            {
                return "suggestion not found";
            }
            var (rowId, members, _) = resolved.Value;

            await AppendMembersAsync(focusKey, members, ct).ConfigureAwait(false);
            await _ignoreStore.IgnoreAsync(scope.TenantId, scope.StorageUserKey, signature, null, ct).ConfigureAwait(false);
            await ClearSuggestionRowAsync(scope, rowId, signature, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "focus-promotion: attached cluster {Sig} → existing focus '{Slug}' with {Members} members for tenant {Tenant}",
                signature, focusKey, members.Count, scope.TenantId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "focus-promotion: failed to attach cluster {Sig} to {Focus}", signature, focusKey);
            return ex.Message;
        }
    }

    /// <summary>
    /// The ignore is recorded first, and the row is acknowledged only if one is still found. A
    /// missing row is not an error and still returns null.
    /// </summary>
    public async Task<string?> IgnoreAsync(string signature, TimeSpan? ttl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return "missing signature";
        }

        var scope = MakeScope();
        try
        {
            await _ignoreStore.IgnoreAsync(scope.TenantId, scope.StorageUserKey, signature, ttl, ct).ConfigureAwait(false);

            var rowId = await _inboxProducer
                .FindByCorrelationAsync(scope.TenantId, signature, SuggestionContentType, ct)
                .ConfigureAwait(false);
            if (rowId is { } id)
            {
                await ClearSuggestionRowAsync(scope, id, signature, ct).ConfigureAwait(false);
            }
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "focus-promotion: failed to ignore cluster {Sig}", signature);
            return ex.Message;
        }
    }

    /// <summary>
    /// Locate the pending suggestion row and resolve its member memories from the default focus.
    /// Returns null when the row itself is gone (another action won the race).
    /// </summary>
    private async Task<(Guid RowId, List<FocusMemoryEntry> Members, string Name)?> ResolveClusterAsync(
        ScopeContext scope, string signature, CancellationToken ct)
    {
        // The lookup is keyed by tenant id, signature and content type, so the same signature
        // under another tenant is not found.
        var rowId = await _inboxProducer
            .FindByCorrelationAsync(scope.TenantId, signature, SuggestionContentType, ct)
            .ConfigureAwait(false);
        if (rowId is null)
        {
            return null;
        }

        // A row id can be found by correlation yet fail to load in this scope; both cases return
        // null as "suggestion not found".
        var item = await _inbox.GetByIdAsync(scope, rowId.Value, ct).ConfigureAwait(false);
        if (item is null)
        {
            return null;
        }

        var memberIds = new List<string>();
        var payloadName = string.Empty;
        // The payload is parsed leniently. A non-object root, a missing or wrongly typed property,
        // non-string elements and empty strings are all skipped rather than thrown on. For
        // example, memberIds ["a", 3, "", "b"] gives ["a", "b"].
        if (item.ContentJson is { RootElement.ValueKind: JsonValueKind.Object } doc)
        {
            if (doc.RootElement.TryGetProperty("suggestedName", out var nameProp)
                && nameProp.ValueKind == JsonValueKind.String)
            {
                payloadName = nameProp.GetString() ?? string.Empty;
            }
            if (doc.RootElement.TryGetProperty("memberIds", out var idsProp)
                && idsProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in idsProp.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String)
                    {
                        var id = el.GetString();
                        if (id is { Length: > 0 })
                        {
                            memberIds.Add(id);
                        }
                    }
                }
            }
        }

        // Member ids are matched only against the default focus, and any id not present there is
        // dropped without notice.
        var defaultSlug = _defaultFocusProvider.GetStorageSlug(scope);
        var all = await _memoryStore.GetAllAsync(defaultSlug, ct).ConfigureAwait(false);
        // The set uses ordinal comparison and collapses duplicate ids. The resulting list follows
        // the memory store's order, not the payload's order.
        var wanted = new HashSet<string>(memberIds, StringComparer.Ordinal);
        var members = all.Where(m => wanted.Contains(m.Id)).ToList();

        if (members.Count == 0)
        {
            // The signal is still in the inbox, but every member aged out of the default focus.
            // Promotion can still create an empty focus; surface it so the
            // observer isn't left wondering why nothing was copied.
            _logger.LogWarning(
                "focus-promotion: no member memories found in default focus for sig {Sig} (all {Wanted} aged out?)",
                signature, memberIds.Count);
        }

        return (rowId.Value, members, payloadName);
    }

    /// <summary>
    /// Each member is copied as a new entry that carries only Content, Category and ProducedBy, so
    /// its Id and other fields are not brought over. The source entries stay in the default focus.
    /// Appends are awaited one at a time.
    /// </summary>
    private async Task AppendMembersAsync(string targetSlug, List<FocusMemoryEntry> members, CancellationToken ct)
    {
        foreach (var member in members)
        {
            var copy = new FocusMemoryEntry
            {
                Content = member.Content,
                Category = member.Category,
                ProducedBy = member.ProducedBy,
            };
            await _memoryStore.AppendAsync(targetSlug, copy, ct).ConfigureAwait(false);
        }
    }

    private async Task ClearSuggestionRowAsync(ScopeContext scope, Guid rowId, string signature, CancellationToken ct)
    {
        // A null or unsuccessful acknowledgement is only logged, so the calling method still
        // returns success.
        var ack = await _inbox.AcknowledgeAsync(scope, rowId, ct).ConfigureAwait(false);
        if (ack is null || !ack.Success)
        {
            _logger.LogWarning(
                "focus-promotion: cluster {Sig} was promoted but its suggestion row {RowId} could not be acknowledged ({Error}); it will keep offering a promotion that already happened",
                signature, rowId, ack?.Error ?? "no reason given");
        }
    }

    /// <summary>
    /// Every public call builds a new scope here, and the tenant id, user id and storage user key
    /// used throughout come from it.
    /// </summary>
    private ScopeContext MakeScope() => _identity.ToInteractiveScope("system");

    /// <summary>
    /// Slug for a promoted focus: the suggested name, slugified, plus a short cluster-signature
    /// suffix so two promotions with the same name can never collide.
    /// </summary>
    private static string BuildSlug(string name, string signature)
    {
        // For example, "Hello, World!" is lowered to "hello, world!". Runs of non-alphanumeric
        // characters become one dash, leading ones are skipped while the builder is empty, and a
        // trailing dash is trimmed, giving "hello-world". Non-ASCII letters pass through because
        // char.IsLetterOrDigit accepts them.
        var sb = new StringBuilder(name.Length);
        var lastDash = false;
        var lowered = name.ToLowerInvariant();
        foreach (var ch in lowered)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                lastDash = false;
            }
            else if (!lastDash && sb.Length > 0)
            {
                sb.Append('-');
                lastDash = true;
            }
        }
        var baseSlug = sb.ToString().Trim('-');
        // A name with no letters or digits, such as "!!!", slugifies to empty and falls back to
        // "focus".
        if (string.IsNullOrEmpty(baseSlug))
        {
            baseSlug = "focus";
        }

        // The suffix drops a "hygiene-" prefix, keeps at most eight characters and lowercases
        // them. For example, "hygiene-AB12CD34EF" gives "ab12cd34", and "xyz" stays "xyz".
        var tag = signature.StartsWith("hygiene-", StringComparison.Ordinal)
            ? signature["hygiene-".Length..]
            : signature;
        var suffix = (tag.Length > 8 ? tag[..8] : tag).ToLowerInvariant();

        // For example, "hello-world" plus "ab12cd34" gives "hello-world-ab12cd34". The "focus-"
        // fallback is not itself checked against the reserved list.
        var slug = $"{baseSlug}-{suffix}";
        // Never shadow a reserved focus, no matter how the name slugifies.
        return ReservedFocusSlugs.IsReserved(slug) ? $"focus-{suffix}" : slug;
    }
}
