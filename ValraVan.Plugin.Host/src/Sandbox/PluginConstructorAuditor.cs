using System.Reflection;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// Structural defense against the
/// <c>WordpressPlugin</c> / <c>GeminiPlugin</c> failure mode.
///
/// <para>The original bug: plugin constructors declared a typed dependency
/// on <c>ISecretStore</c> (cross-plugin credential access). The plugin's
/// constructor STAYED valid even after the host stopped registering
/// <c>ISecretStore</c>, so the only failure mode was at activation time
/// (DI cannot resolve the constructor's dependency) or at the first method
/// call (the dep is captured at construction but unusable). Either way, a
/// per-plugin instance ended up misconfigured.</para>
///
/// <para>Fix shape — Option (c) from the AF-5.05d plan: a startup
/// AppHostedService reflects over every registered plugin type, walks
/// every <c>public</c> constructor's parameter list, and FAILS the host's
/// startup if any sandbox-intended plugin declares one of
/// <see cref="ForbiddenTypeNames"/>. Better to refuse to start than to ship
/// a plugin that fails opaquely at first call.</para>
///
/// <para>Why this is structural, not behavioral: the audit walks the
/// declared types, not the constructed instances. A plugin author who
/// regresses to declaring an <c>ISecretStore</c> parameter is caught at
/// startup, regardless of whether the constructor body actually uses the
/// parameter. The intent of the audit is "the code does not LOOK like it
/// describes a cross-plugin credential access path."</para>
///
/// <para>Strict mode is opt-in via
/// <c>Plugins:Sandbox:StrictConstructorAudit</c>. Default off — the audit
/// runs and reports violations to the log, but doesn't fail startup. This
/// is the right default for a refactor PR: the team gets a log line per
/// violation and a chance to fix them; flipping to strict mode is a single
/// config change once the corpus is clean. Production should flip strict
/// once the legitimate violations have been resolved.</para>
/// </summary>
public sealed class PluginConstructorAuditor
{
    /// <summary>
    /// Type full-names that a sandbox-intended plugin must NOT declare as a
    /// public-constructor parameter. Match is by <c>Type.FullName</c> on
    /// the parameter type.
    /// </summary>
    private static readonly HashSet<string> ForbiddenTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // The Gemini/Wordpress root cause: the declaration is enough.
        // Even if the ctor body never touches the field, the structural
        // footprint is "this plugin reaches for cross-plugin credentials."
        "ValraVan.Identity.Abstractions.ISecretStore",

        // Server internals — graduation path strikes these. Each is a
        // surface a sandboxed plugin would gain unfettered access to.
        "Microsoft.Extensions.Hosting.IHostEnvironment",
        "Microsoft.Extensions.DependencyInjection.IServiceProvider",
        "System.IServiceProvider",
        "Microsoft.Extensions.DependencyInjection.IServiceScopeFactory",
    };

    /// <summary>
    /// Audits a set of plugin <see cref="Type"/>s for forbidden ctor
    /// parameters. Returns one <see cref="PluginConstructorViolation"/>
    /// per (type, parameter) pair flagged. Empty result means the corpus is
    /// clean.
    /// </summary>
    public static IReadOnlyList<PluginConstructorViolation> Audit(IEnumerable<Type> pluginTypes)
    {
        ArgumentNullException.ThrowIfNull(pluginTypes);

        var findings = new List<PluginConstructorViolation>();

        // A plugin type appearing twice in the input yields its findings twice; the hosted service
        // removes duplicates before calling this.
        foreach (var type in pluginTypes)
        {
            // Null entries are skipped instead of failing the whole audit.
            if (type is null) continue;
            // Only public constructors are walked — non-public ones aren't
            // reachable through DI's InstanceCreator, so a non-sandbox
            // internal helper with an ISecretStore ctor is out of scope.
            var ctors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);

            foreach (var ctor in ctors)
            {
                foreach (var param in ctor.GetParameters())
                {
                    // FullName is null for open generic parameters, which cannot match any name
                    // here.
                    var paramTypeFullName = param.ParameterType.FullName;
                    if (paramTypeFullName is null) continue;

                    // Match is by exact full name, ignoring case, so a type with the same simple
                    // name in another namespace is not flagged, and neither are derived
                    // interfaces.
                    if (!ForbiddenTypeNames.Contains(paramTypeFullName)) continue;

                    // A constructor with two forbidden parameters yields two findings, one per
                    // parameter.
                    findings.Add(new PluginConstructorViolation(
                        PluginType: type,
                        Constructor: ctor,
                        ParameterName: param.Name ?? "<unnamed>",
                        ForbiddenTypeFullName: paramTypeFullName));
                }
            }
        }

        return findings;
    }

    /// <summary>
    /// Format a list of findings as a single human-readable string suitable
    /// for an exception message or a log line. Each finding lands on its
    /// own line so operators can grep by plugin or forbidden type.
    /// </summary>
    public static string FormatFindings(IReadOnlyList<PluginConstructorViolation> findings)
    {
        if (findings.Count == 0) return "No constructor violations.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
            $"{findings.Count} plugin constructor violation(s):");
        foreach (var f in findings)
        {
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
                $"  - {f.PluginType.FullName} ctor parameter '{f.ParameterName}' " +
                $"declares forbidden type '{f.ForbiddenTypeFullName}'.");
        }
        // The trimming removes the final newline so the message ends on the last finding.
        return sb.ToString().TrimEnd();
    }
}

/// <summary>
/// Thrown by the constructor audit when strict mode is on and at least
/// one violation is found. The exception message lists every violation
/// with plugin-name + ctor-parameter + forbidden-type-name. The host's
/// startup phase catches this implicitly via the AppHost's restart /
/// crash path — there is no graceful recovery, which is by design (a
/// plugin that smuggles ambient-server-overreach access into its ctor
/// must not be allowed to load).
/// </summary>
public sealed class PluginConstructorAuditException : InvalidOperationException
{
    /// <summary>
    /// The message is built from the same list exposed on Findings, so both always agree.
    /// </summary>
    public PluginConstructorAuditException(IReadOnlyList<PluginConstructorViolation> findings)
        : base(PluginConstructorAuditor.FormatFindings(findings))
    {
        Findings = findings;
    }

    public IReadOnlyList<PluginConstructorViolation> Findings { get; }
}
