using System.Text.Json;
using ValraVan.Lifecycle.Application;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Application;
using ValraVan.Workflow.Application.Definitions;

namespace ValraVan.ApiHost;

/// <summary>
/// Reconciles the product's system workflow definitions at startup: every code-defined lifecycle
/// scheme, converted to a workflow definition, is published to the platform tier when that tier
/// has no version of it or holds a different one. Actions are linted against the installed
/// plugins; a definition that fails the lint is left out and logged.
/// </summary>
public sealed class SystemWorkflowSeeder(
    IServiceScopeFactory scopes, IInstalledPlugins installed, ILogger<SystemWorkflowSeeder> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await SeedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "System workflow definitions were not reconciled; the host starts without them");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Publishes each missing or changed system definition; returns how many were published.</summary>
    public async Task<int> SeedAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var schemes = scope.ServiceProvider.GetRequiredService<CodeLifecycleSchemeStore>();
        var store = scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionStore>();
        var resolver = scope.ServiceProvider.GetService<IEffectActionResolver>();
        var plugins = installed.Names;

        var published = 0;
        foreach (var schemeId in schemes.KnownSchemeIds)
        {
            var scheme = await schemes.GetLatestAsync(schemeId, ct).ConfigureAwait(false);
            if (scheme is null) continue;
            var definition = LifecycleSchemeToWorkflowDefinition.Convert(scheme);

            var findings = resolver is null ? [] : WorkflowDefinitionActionLinter.Validate(definition, resolver, plugins);
            foreach (var finding in findings)
                logger.LogInformation("System workflow {Key}: {Severity} {Code} {Message}", definition.Key, finding.Severity, finding.Code, finding.Message);
            if (findings.Any(f => f.Severity == LintSeverity.Error)) continue;

            var current = await store.GetLatestAsync(WorkflowScope.Platform, definition.Key, ct).ConfigureAwait(false);
            if (current is not null && !current.Retired && Same(current.Definition, definition)) continue;

            var version = await store.AppendVersionAsync(WorkflowScope.Platform, definition, ct: ct).ConfigureAwait(false);
            logger.LogInformation("System workflow {Key} published as version {Version}", definition.Key, version);
            published++;
        }

        return published;
    }

    /// <summary>Equal when the definitions serialize alike, ignoring the version number.</summary>
    private static bool Same(WorkflowDefinition stored, WorkflowDefinition fresh)
        => JsonSerializer.Serialize(stored with { Version = 0 }, WorkflowSerialization.Options)
           == JsonSerializer.Serialize(fresh with { Version = 0 }, WorkflowSerialization.Options);
}
