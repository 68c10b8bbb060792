namespace ValraVan.Workflow.Application;

using ValraVan.Workflow.Abstractions;

/// <summary>
/// RUNTIME WORKFLOW DEFINITION authoring: the publish/retire of a <see cref="WorkflowDefinition"/>
/// against a tenant's tier. This is the API path for definitions with no file on disk: it lints the
/// definition (shape + status vocabulary + gateways) and appends it as a new version for the
/// tenant. It is TRANSPORT-AGNOSTIC (plain service over the store) so REST verbs wrap it
/// thinly — and so the tests exercise it without an HTTP host.
/// </summary>
/// <remarks>
/// This service accepts a caller-supplied TENANT id and appends to that tier as asked; a direct
/// service call is therefore NOT an auth boundary. The definition GRAMMAR checks run HERE,
/// refusing a publish with error findings — an invalid definition never lands.
/// </remarks>
public sealed class WorkflowDefinitionAuthoringService
{
    private readonly IWorkflowDefinitionStore m_store;

    public WorkflowDefinitionAuthoringService(IWorkflowDefinitionStore store)
    {
        // The store is not null-checked here; a null store fails at the first call that uses it.
        m_store = store;
    }

    /// <summary>
    /// Lints and publishes <paramref name="def"/> as the next version of its key in the tenant's tier.
    /// A definition with error findings is NOT appended (result carries the findings); a
    /// definition whose key is also shipped by the product's own tier still publishes, with a
    /// note — shadowing a platform definition is a legitimate deliberate act for an admin.
    /// </summary>
    public async Task<WorkflowPublishResult> PublishAsync(
        string tenantId,
        WorkflowDefinition def,
        IReadOnlyCollection<string>? statusVocabulary,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentNullException.ThrowIfNull(def);

        // Action resolution is not part of this lint pass; only shape, status vocabulary and
        // gateway findings can block the publish.
        var findings = WorkflowDefinitionLinter.Validate(def, statusVocabulary)
            .Concat(WorkflowDefinitionGatewayLinter.Validate(def))
            .ToList();
        // Any single error refuses the whole publish, and warnings alone never do.
        if (findings.Any(f => f.Severity == LintSeverity.Error))
        {
            // Version 0 marks "nothing appended"; the findings go back so the caller can show
            // them.
            return new WorkflowPublishResult(false, 0, findings);
        }

        // Publishing into the platform tier itself never counts as shadowing. The lookup runs only
        // after the lint passes, so a refused publish costs no store read.
        var hasPlatformShadow = !string.Equals(tenantId, WorkflowScope.Platform, StringComparison.Ordinal)
            && (await m_store.GetLatestAsync(WorkflowScope.Platform, def.Key, ct).ConfigureAwait(false)) is not null;

        if (hasPlatformShadow)
        {
            findings.Add(new LintFinding(LintSeverity.Warning,
                "shadows-platform-definition",
                $"'{def.Key}' is also shipped by the product. This publishes YOUR copy: cases started by a platform automation rule keep running the product's version. Point a workspace-scoped rule at this key for the copy to be used."));
        }

        // The store assigns the version number; this service does not compute or check it.
        var version = await m_store.AppendVersionAsync(tenantId, def, retired: false, ct).ConfigureAwait(false);

        return new WorkflowPublishResult(true, version, findings);
    }

    /// <summary>
    /// Retires <paramref name="key"/> in the tenant tier (appends a version marked retired).
    /// Only definitions published in this tier are retirable here — a platform definition is not
    /// this tenant's to retire.
    /// </summary>
    public async Task<WorkflowPublishResult> RetireAsync(string tenantId, string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Only this tenant's tier is looked up first, so a platform definition can never be
        // retired from here.
        var latest = await m_store.GetLatestAsync(tenantId, key, ct).ConfigureAwait(false);
        if (latest is null)
        {
            // The platform lookup only picks the wording of the error; both branches refuse.
            var platform = !string.Equals(tenantId, WorkflowScope.Platform, StringComparison.Ordinal)
                && (await m_store.GetLatestAsync(WorkflowScope.Platform, key, ct).ConfigureAwait(false)) is not null;
            return new WorkflowPublishResult(false, 0, new[]
            {
                new LintFinding(LintSeverity.Error, "not-found",
                    platform
                        ? $"'{key}' is shipped by the product, not published here, so there is nothing to retire in this workspace. Turn off the automation rules that start it instead."
                        : $"No active definition '{key}' to retire."),
            });
        }

        // Retiring re-appends the latest stored definition with the retired flag, so the retired
        // version keeps the last published content and no lint runs on it.
        var version = await m_store.AppendVersionAsync(tenantId, latest.Definition, retired: true, ct).ConfigureAwait(false);
        // A retire has no warnings to report, so the findings list is always empty on success.
        return new WorkflowPublishResult(true, version, Array.Empty<LintFinding>());
    }
}
