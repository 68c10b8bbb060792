using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>
/// G-F05 (+G-F01 wiring): the single lint-gated write path for a <see cref="LifecycleScheme"/>.
/// <see cref="PublishAsync"/> runs <see cref="SchemeLints.Validate"/> and persists ONLY a clean
/// scheme (as its next version); a finding list is returned instead and nothing is stored — a
/// bad scheme can never be activated through the editing model. <see cref="ILifecycleSchemeStore.SaveAsync"/>
/// is immutable-by-version: <see cref="ILifecycleSchemeStore.GetLatestAsync"/> therefore yields
/// exactly the published current version that the runtime (<see cref="ILifecycleEngine"/>) executes,
/// so publishing IS the wiring to the engine.
/// </summary>
public sealed class LifecycleSchemeAuthoringService
{
    private readonly ILifecycleSchemeStore store;

    public LifecycleSchemeAuthoringService(ILifecycleSchemeStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Publishes <paramref name="draft"/> as the next version of its scheme id, or returns its
    /// lint violations (<see cref="SchemePublishResult.LintViolations"/>) without storing anything.
    /// The draft's <see cref="LifecycleScheme.Version"/> is ignored — the next version is assigned here.
    /// </summary>
    public async Task<SchemePublishResult> PublishAsync(
        LifecycleScheme draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Version numbers start at 1 for a new scheme id and go up by one per successful publish.
        var current = await this.store.GetLatestAsync(draft.SchemeId, ct).ConfigureAwait(false);
        int nextVersion = (current?.Version ?? 0) + 1;

        // The draft's own version is replaced here so callers cannot overwrite or skip a stored
        // version.
        var toPublish = new LifecycleScheme(
            draft.SchemeId, nextVersion, draft.AdapterKey,
            draft.States, draft.Transitions, draft.EntityType, draft.EntityBaseTypes);

        var violations = SchemeLints.Validate(toPublish);
        if (violations.Count > 0)
        {
            // On rejection the reported version is the still-current one, or 0 if nothing was ever
            // published.
            return new SchemePublishResult(false, current?.Version ?? 0, violations);
        }

        // Nothing is saved before this point, so a failed lint leaves the store untouched.
        await this.store.SaveAsync(toPublish, ct).ConfigureAwait(false);
        return new SchemePublishResult(true, nextVersion, Array.Empty<LintFinding>());
    }
}
