using ValraVan.Plugin.Abstractions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Hosted startup service that audits every registered plugin type
/// against the constructor-forbidden-types list. Runs once during host
/// startup.
///
/// Mode:
/// <list type="bullet">
///   <item><c>Plugins:Sandbox:StrictConstructorAudit = false</c> (default)
///   — log a warning listing the violations, continue startup. Right for
///   refactor PRs: every team member can see the violations in their
///   logs and a CI gate can grep them, but production isn't blocked.</item>
///   <item><c>Plugins:Sandbox:StrictConstructorAudit = true</c>
///   — throw <see cref="PluginConstructorAuditException"/> when any
///   violation is found. The host's startup phase aborts before serving traffic.
///   Production must run this mode once the corpus is clean.</item>
/// </list>
/// </summary>
public sealed class PluginConstructorAuditHostedService : IHostedService
{
    private readonly IEnumerable<IPlugin> _plugins;
    private readonly PluginConstructorAuditor _auditor;
    private readonly ILogger<PluginConstructorAuditHostedService> _logger;
    private readonly bool _strict;

    public PluginConstructorAuditHostedService(
        IEnumerable<IPlugin> plugins,
        PluginConstructorAuditor auditor,
        ILogger<PluginConstructorAuditHostedService> logger,
        IConfiguration configuration)
    {
        _plugins = plugins;
        _auditor = auditor;
        _logger = logger;

        // A missing or unparseable value, such as "yes", leaves strict mode off; only a value that
        // parses as true, in any case, turns it on.
        _strict = bool.TryParse(
            configuration["Plugins:Sandbox:StrictConstructorAudit"],
            out var s) && s;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Distinct so several registered instances of one plugin class are audited and counted
        // once.
        var types = _plugins.Select(p => p.GetType()).Distinct().ToList();
        var findings = PluginConstructorAuditor.Audit(types);

        if (findings.Count == 0)
        {
            _logger.LogInformation(
                "Plugin constructor audit passed: {Count} plugin type(s) scanned, no forbidden-type declarations",
                types.Count);
            return Task.CompletedTask;
        }

        if (_strict)
        {
            _logger.LogError(
                "Plugin constructor audit found {Count} violation(s) — strict mode, failing startup. {Findings}",
                findings.Count,
                PluginConstructorAuditor.FormatFindings(findings));
            // Throwing from StartAsync stops host startup, so nothing after this service begins.
            throw new PluginConstructorAuditException(findings);
        }
        else
        {
            // Non-strict: this is the business impact
            // disclosure path — log the violations so an operator (or a
            // CI gate grepping logs) can see them. Production wants
            // strict mode → flip the config to true once remediated.
            _logger.LogWarning(
                "Plugin constructor audit found {Count} violation(s) (strict mode off). {Findings}",
                findings.Count,
                PluginConstructorAuditor.FormatFindings(findings));
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
